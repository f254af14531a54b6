/// <summary>
/// A sticker placed on a surface; placement values are writable so the client can move it before
/// saving.
/// </summary>
public class StuckSticker : ServerObject
{
    protected int idSticker; // Provided by server
    protected int position; // Provided by server
    protected int rotation; // Provided by server
    protected int size; // Provided by server
    protected int layer; // Provided by server

    public int ID{ get{ return idSticker; } }
    public int Position { get { return position; } set { position = value; } }
    public int Rotation { get { return rotation; } set { rotation = value; } }
    public int Size { get { return size; } set { size = value; } }
    public int Layer { get { return layer; } set { layer = value; } }

    public StuckSticker(Data data)
    {
		// Set references from Server data
		SetData(data);
    }

	/// <summary>
	/// The id is fixed at construction; only placement can change later.
	/// </summary>
	public StuckSticker(int idSticker, int position, int rotation, int size, int layer)
	{
		this.idSticker = idSticker;
		this.position = position;
		this.rotation = rotation;
		Size = size;
		Layer=layer;
	}
}
