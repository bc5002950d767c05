using System;

/// <summary>
/// Every other field starts null until a caller sets it.
/// </summary>
class RequestState
{
    DatabaseConnector m_handler;
    string m_label;
    TranslationLoader m_target;
    Uri m_address;
    string m_tag;
    string m_token;
    EntityContainer m_format;
    string m_comment;
    /// <summary>
    /// Readonly and created here, so Options is never null and stays the same instance for the
    /// whole request.
    /// </summary>
    readonly PreferHeader m_options = new PreferHeader();

    internal DatabaseConnector Handler { get => m_handler; set => m_handler = value; }

    internal string Label { get => m_label; set => m_label = value; }

    internal TranslationLoader Target { get => m_target; set => m_target = value; }

    internal Uri Address { get => m_address; set => m_address = value; }

    internal string Tag { get => m_tag; set => m_tag = value; }

    internal string Token { get => m_token; set => m_token = value; }

    internal EntityContainer Format { get => m_format; set => m_format = value; }

    internal string Comment { get => m_comment; set => m_comment = value; }

    internal PreferHeader Options { get => m_options; }

    public RequestState()
    {
    }
}
