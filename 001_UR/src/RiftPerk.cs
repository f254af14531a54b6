public class RiftPerk {}
