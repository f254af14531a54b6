public class RiftFactionBonus {}
