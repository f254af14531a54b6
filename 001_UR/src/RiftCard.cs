public class RiftCard {}
