/// <summary>
/// Holds one description record: the schema and object it belongs to, an optional column, a
/// language, and the name, description and comment text for it. Each property reads and writes its
/// backing field with no checks, so null passes straight through. ToString returns Name, so the
/// entry reads as its name wherever it is turned into text, and gives null when Name was never set.
/// </summary>
internal class DescriptionEntry
{
    private string objectSchema;

    public string ObjectSchema
    {
        get
        {
            return objectSchema;
        }
        set
        {
            objectSchema = value;
        }
    }

    private string objectName;

    public string ObjectName
    {
        get
        {
            return objectName;
        }
        set
        {
            objectName = value;
        }
    }

    private string columnName;

    public string ColumnName
    {
        get
        {
            return columnName;
        }
        set
        {
            columnName = value;
        }
    }

    private string language;

    public string Language
    {
        get
        {
            return language;
        }
        set
        {
            language = value;
        }
    }

    private string name;

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    private string desc;

    public string Desc
    {
        get
        {
            return desc;
        }
        set
        {
            desc = value;
        }
    }

    private string comment;

    public string Comment
    {
        get
        {
            return comment;
        }
        set
        {
            comment = value;
        }
    }

    public override string ToString()
    {
        return Name;
    }
}
