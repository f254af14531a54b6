public class RiftStageVariableSet {}
