/*
 * Message types for the PubSub hub. Each constructor sets action to text or db, so a receiver can
 * tell the kinds apart. The three DatabaseRow subclasses also fix ChangedType to del, update or
 * add.
 */
using Newtonsoft.Json;
using PubSub;

public class BaseMessage
{
    public BaseMessage()
    {

    }
    public ActionType action;
}

public class TextMessage : BaseMessage
{
    public TextMessage()
    {
            action = ActionType.text;
    }
    public string Text;
    public string From;
    public TextMessageType TextMessageType;
}

public class DatabaseChange : BaseMessage
{
    public DatabaseChange()
    {
        action = ActionType.db;
    }
    public string Table;
    public DbChangedType ChangedType;
    /// <summary>
    /// Row key. ViewerModel matches it against SurveyId, CrsId, AnnotationId and similar ids.
    /// </summary>
    public long Id;
}

public class DatabaseRowDelete : DatabaseChange
{
    public DatabaseRowDelete()
    {
        ChangedType = DbChangedType.del;
        action = ActionType.db;
    }
}

public class DatabaseRowUpdate : DatabaseChange
{
    public DatabaseRowUpdate()
    {
        ChangedType = DbChangedType.update;
        action = ActionType.db;
    }
}

public class DatabaseRowAdd : DatabaseChange
{
    public DatabaseRowAdd()
    {
        ChangedType = DbChangedType.add;
        action = ActionType.db;
    }
}
