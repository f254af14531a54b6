public class RiftWeather {}
