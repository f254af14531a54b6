public class RiftFaction {}
