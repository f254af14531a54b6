public class RiftBonus {}
