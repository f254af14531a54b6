public class Rift {}
