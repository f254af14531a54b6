public class RiftHandler {}
