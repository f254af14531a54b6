/// <summary>
/// A bonus of a rift leader or faction: what it raises, by how much, and where.
/// </summary>
public class RiftBonus : ServerObject
{
    private int id;
    private object affects;
    private object affectsPositions;
    private int intensity;
    private int prismaticIntensity;

    public int ID { get { return id; } }
    public RiftConfig.BONUS_AFFECTS Affects { get { return RiftConfig.Parse(affects, RiftConfig.BONUS_AFFECTS.NONE); } }
    public RiftConfig.BONUS_AFFECTS_POSITIONS AffectsPositions { get { return RiftConfig.Parse(affectsPositions, RiftConfig.BONUS_AFFECTS_POSITIONS.NONE); } }
    public int Intensity { get { return intensity; } }
    public int PrismaticIntensity { get { return prismaticIntensity; } }

    public RiftBonus(Data data)
    {
        SetData(data);
    }
}
