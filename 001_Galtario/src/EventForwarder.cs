/*
 * Connects a caller's message handler to a database connection's informational events and forwards
 * them as DbMessageEventArgs. AttachTo first tries the strongly typed ODBC InfoMessage event, then
 * an "InfoMessage" event found by reflection, then a "Notice" event. The ODBC path drops some SQL
 * Server messages and one driver-manager message before forwarding. RaiseMessage lets other code
 * send its own text through the same handler.
 */
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Reflection;
using System.Security;

internal class EventForwarder
{
    /// <summary>
    /// May be null; every forwarding method checks it and does nothing when it is missing.
    /// </summary>
    private readonly EventHandler<DbMessageEventArgs> handler;
    public EventForwarder(EventHandler<DbMessageEventArgs> messageHandler)
    {
        handler = messageHandler;
    }

    public void HandleEvent(object sender, EventArgs args)
    {
        if (handler == null)
        {
            return;
        }
        handler(sender, new DbMessageEventArgs(args));
    }

    public void HandleInfoMessage(object sender, OdbcInfoMessageEventArgs args)
    {
        if (handler == null)
        {
            return;
        }
        // Empty or null messages skip both filters and are always forwarded.
        if (!string.IsNullOrEmpty(args.Message))
        {
            // A match requires the marker after position 0, so a message starting with it is not
            // filtered here; when it matches, one error with native code 5701 or 5703 suppresses
            // the whole message.
            if (args.Message.IndexOf("[SQL Server]", StringComparison.Ordinal) > 0)
            {
                foreach (OdbcError error in args.Errors)
                {
                    if (error.NativeError == 5701 || error.NativeError == 5703)
                    {
                        return;
                    }
                }
            }
            else if (args.Message.IndexOf("[Microsoft][ODBC Driver Manager] Driver's SQLSetConnectAttr failed", StringComparison.Ordinal) >= 0)
            {
                return;
            }
        }
        handler(sender, new DbMessageEventArgs(args));
    }

    public void RaiseMessage(string message)
    {
        if (handler != null)
        {
            handler(this, new DbMessageEventArgs(message));
        }
    }

    /// <summary>
    /// Returns null with no handler; otherwise returns the forwarder even when no event could be
    /// bound.
    /// </summary>
    internal static EventForwarder AttachTo(DbConnection connection, EventHandler<DbMessageEventArgs> messageHandler)
    {
        if (messageHandler == null)
        {
            return null;
        }
        EventForwarder forwarder = new EventForwarder(messageHandler);
        OdbcConnection odbcConnection = connection as OdbcConnection;
        if (odbcConnection != null)
        {
            odbcConnection.InfoMessage -= forwarder.HandleInfoMessage;
            odbcConnection.InfoMessage += forwarder.HandleInfoMessage;
            return forwarder;
        }
        if (TryBindInfoMessage(connection, forwarder))
        {
            return forwarder;
        }
        TryBindNotice(connection, forwarder);
        return forwarder;
    }

    private static bool TryBindInfoMessage(DbConnection connection, EventForwarder forwarder)
    {
        try
        {
            EventInfo @event = connection.GetType().GetEvent("InfoMessage");
            bool result;
            if (@event == null)
            {
                result = false;
            }
            else
            {
                Type eventHandlerType = @event.EventHandlerType;
                // Binds HandleEvent's (object, EventArgs) signature to whatever delegate type the
                // event declares; CreateDelegate throws ArgumentException if that type's signature
                // is incompatible, which the catch below turns into false.
                MethodInfo method = forwarder.GetType().GetMethod(nameof(HandleEvent));
                if (method == null)
                {
                    result = false;
                }
                else
                {
                    Delegate value = Delegate.CreateDelegate(eventHandlerType, forwarder, method);
                    @event.RemoveEventHandler(connection, value);
                    @event.AddEventHandler(connection, value);
                    result = true;
                }
            }
            return result;
        }
        catch (ArgumentException)
        {
        }
        catch (MemberAccessException)
        {
        }
        catch (AmbiguousMatchException)
        {
        }
        catch (SecurityException)
        {
        }
        // Every caught failure reports false, so AttachTo moves on to TryBindNotice.
        return false;
    }

    /// <summary>
    /// Same reflection binding as TryBindInfoMessage but for an event named "Notice"; returns false
    /// when the event is absent or cannot be bound.
    /// </summary>
    internal static bool TryBindNotice(DbConnection connection, EventForwarder forwarder)
    {
        try
        {
            EventInfo @event = connection.GetType().GetEvent("Notice");
            if (@event == null)
            {
                return false;
            }
            Type eventHandlerType = @event.EventHandlerType;
            MethodInfo method = forwarder.GetType().GetMethod(nameof(HandleEvent));
            if (method == null)
            {
                return false;
            }
            Delegate value = Delegate.CreateDelegate(eventHandlerType, forwarder, method);
            @event.RemoveEventHandler(connection, value);
            @event.AddEventHandler(connection, value);
            return true;
        }
        catch (ArgumentException)
        {
        }
        catch (MemberAccessException)
        {
        }
        catch (AmbiguousMatchException)
        {
        }
        catch (SecurityException)
        {
        }
        return false;
    }
}
