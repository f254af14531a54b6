public class RiftStageVariable {}
