/*
 * Drives a SqlCeEngine reached only through reflection, so no compile-time reference to it is
 * needed. The engine type is looked up in the assembly that defines the named ADO.NET provider's
 * factory. TryCreateDatabase passes "CreateDatabase" to TryCreateDatabaseWithEngine, which builds
 * the engine from the connection string, invokes the requested method and disposes the engine
 * whenever it was constructed. Lookup, construction and invocation failures are reported as false
 * with a message in error.
 */
using System;
using System.Reflection;

internal sealed class DatabaseCreator
{
    private DatabaseCreator()
    {
    }

    public static bool TryCreateDatabase(string providerName, string connectionString, out string error) => TryCreateDatabaseWithEngine(providerName, connectionString, "CreateDatabase", out error);

    public static bool TryCreateDatabaseWithEngine(string providerName, string connectionString, string methodName, out string error)
    {
        Type engineType;
        MethodInfo method;
        object engine;
        error = null;
        try
        {
            var factory = System.Data.Common.DbProviderFactories.GetFactory(providerName);
            // Loading by the factory assembly's full name yields the assembly that holds the
            // factory type, where the engine type is then sought.
            var assembly = Assembly.Load(factory.GetType().Assembly.FullName);
            engineType = assembly.GetType("System.Data.SqlServerCe.SqlCeEngine");
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }

        engine = null;
        try
        {
            engine = Activator.CreateInstance(engineType, connectionString);
            // Compact and Repair are invoked with one argument, an empty string; any other name,
            // such as "CreateDatabase", is looked up as given and invoked with none.
            if (string.Equals(methodName, "Compact", StringComparison.OrdinalIgnoreCase))
            {
                method = engineType.GetMethod("Compact");
                if (method != null)
                {
                    method.Invoke(engine, new object[] { string.Empty });
                    return true;
                }

                error = string.Format("Method '{0}' not found", methodName);
                return false;
            }

            if (string.Equals(methodName, "Repair", StringComparison.OrdinalIgnoreCase))
            {
                method = engineType.GetMethod("Repair");
                if (method != null)
                {
                    method.Invoke(engine, new object[] { string.Empty });
                    return true;
                }

                error = string.Format("Method '{0}' not found", methodName);
                return false;
            }

            method = engineType.GetMethod(methodName);
            if (method != null)
            {
                method.Invoke(engine, new object[] { });
                return true;
            }

            error = string.Format("Method '{0}' not found", methodName);
            return false;
        }
        catch (TargetInvocationException ex)
        {
            // Reflection wraps what the engine throws; its own message is the one reported.
            error = ex.InnerException.Message;
            return false;
        }
        catch (SystemException ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            // Runs on success, on a missing method and on a caught exception alike, so every
            // constructed engine gets Dispose called through reflection.
            if (engine != null)
            {
                method = engineType.GetMethod("Dispose");
                method.Invoke(engine, null);
            }
        }
    }
}
