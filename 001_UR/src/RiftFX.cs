public class RiftFX {}
