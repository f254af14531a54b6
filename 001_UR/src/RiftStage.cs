public class RiftStage {}
