/// <summary>
/// One line of a character dialogue, said by a card of the battle or of the rift.
/// </summary>
public class CharacterDialogueLine : ServerObject
{
    private int characterInBattleID = -1;
    private int characterInTheRiftID = -1;
    private string text;

    public int CharacterInBattleID { get { return characterInBattleID; } }
    public int CharacterInTheRiftID { get { return characterInTheRiftID; } }
    public string Text { get { return text; } }

    public CharacterDialogueLine(Data data)
    {
        SetData(data);
    }
}
