public class RiftPlayer {}
