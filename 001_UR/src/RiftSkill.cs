public class RiftSkill {}
