public class RiftSkillTree {}
