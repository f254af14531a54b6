public class RiftConfig {}
