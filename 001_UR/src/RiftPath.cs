public class RiftPath {}
