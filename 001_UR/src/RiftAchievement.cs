/// <summary>
/// Holds an achievement's id, title and description, filled from server data by SetData in its
/// constructor.
/// </summary>
public class RiftAchievement : ServerObject
{
    private int id;
    private string title;
    private string description;

    public int ID { get { return id; } }
    public string Title { get { return title; } }
    public string Description { get { return description; } }

    public RiftAchievement(Data data)
    {
        SetData(data);
    }
}
