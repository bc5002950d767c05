/*
 * Enumerates database server kinds, with NotInitialized and Unknown first.
 */
namespace Galtario.Data.DatabaseConnect
{
  enum DbServerType
  {
    NotInitialized,
    Unknown,
    SqlServer,
    SqlServerCE,
    Oracle,
    DB2,
    MySql,
    NuoDB,
    PostgreSQL,
    SQLite,
  }
}
