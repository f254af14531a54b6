/// <summary>
/// A rule of a stage on one board position; its ID is a RiftConfig.STAGE_VARIABLE.
/// </summary>
public class RiftStageVariable : ServerObject
{
    private int id;
    private int intensity;
    private int position;
    private bool affectsPlayer;

    public int ID { get { return id; } }
    public int Intensity { get { return intensity; } }
    public int Position { get { return position; } }
    public bool AffectsPlayer { get { return affectsPlayer; } }

    public RiftStageVariable(Data data)
    {
        SetData(data);
    }
}
