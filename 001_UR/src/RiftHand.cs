public class RiftHand {}
