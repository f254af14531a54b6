public class RiftAchievement {}
