using System;

/// <summary>
/// Holds the settings of one request, such as connection, model, service root and language. Each of
/// these stays null until it is assigned through its setter, and the constructor assigns none of
/// them.
/// </summary>
class RequestState
{
    DatabaseConnector m_connection;
    string m_databaseName;
    TranslationLoader m_model;
    Uri m_serviceRoot;
    string m_language;
    string m_userName;
    EntityContainer m_container;
    string m_accept;
    /// <summary>
    /// Created with the object and exposed without a setter, so callers change the options'
    /// contents rather than replacing the instance, and every reader sees the same PreferHeader.
    /// </summary>
    readonly PreferHeader m_options = new PreferHeader();

    internal DatabaseConnector Connection { get => m_connection; set => m_connection = value; }

    internal string DatabaseName { get => m_databaseName; set => m_databaseName = value; }

    internal TranslationLoader Model { get => m_model; set => m_model = value; }

    internal Uri ServiceRoot { get => m_serviceRoot; set => m_serviceRoot = value; }

    internal string Language { get => m_language; set => m_language = value; }

    internal string UserName { get => m_userName; set => m_userName = value; }

    internal EntityContainer Container { get => m_container; set => m_container = value; }

    internal string Accept { get => m_accept; set => m_accept = value; }

    internal PreferHeader Options { get => m_options; }

    public RequestState()
    {
    }
}
