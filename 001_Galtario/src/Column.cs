using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Globalization;
using System.Text;

using Galtario.Data.DbModel;

[DebuggerDisplay( "{Name}" )]
internal class Column : ColumnSchema
{
  private string sourceTable;
  private Column underlyingColumn;

  private bool isPrimaryKey;
  private bool isNullable;
  private bool isIdentity;
  private bool isComputed;
  private string columnDefault;

  private bool doNotSelect;
  private bool doNotChange;
  private bool doNotSave;
  private bool doNotSort;
  private bool doNotTranslate;

  internal Column( DbObject x ) :
    base( x )
  {
  }
  internal Column( DbObject x, ProcedureParameter y ) :
    base( x, y )
  {
    // Columns built from procedure parameters always start out nullable.
    IsNullable = true;

    underlyingColumn = y.UnderlyingColumn;
  }
  internal Column( DbObject x, Column y ) :
    base( x, y )
  {
    IsPrimaryKey = y.IsPrimaryKey;
    IsNullable = y.IsNullable;
    IsIdentity = y.IsIdentity;
    IsComputed = y.IsComputed;
    ColumnDefault = y.ColumnDefault;

    // The underlying column is shared by reference, not copied.
    underlyingColumn = y.underlyingColumn;
  }

  #region Public Properties (Column)

  internal string SourceTable
  {
    get
    {
      return sourceTable;
    }
    set
    {
      sourceTable = value;
    }
  }
  internal Column UnderlyingColumn
  {
    get
    {
      return underlyingColumn;
    }
    set
    {
      // Assigning an underlying column also copies its base data and flags onto this column,
      // overwriting any values set before; assigning null changes only the reference.
      underlyingColumn = value;

      value?.CopyFlagsTo( this );
    }
  }

  /// <summary>
  /// Identifies whether this column is marked as a Primary Key.
  /// </summary>
  public bool IsPrimaryKey
  {
    get
    {
      return isPrimaryKey;
    }
    set
    {
      isPrimaryKey = value;
    }
  }
  /// <summary>
  /// Identifies whether this column may contain a NULL value.
  /// </summary>
  public bool IsNullable
  {
    get
    {
      return isNullable;
    }
    set
    {
      isNullable = value;
    }
  }
  /// <summary>
  /// Identifies whether this column has an auto-incrementing value.
  /// </summary>
  public bool IsIdentity
  {
    get
    {
      return isIdentity;
    }
    set
    {
      isIdentity = value;
    }
  }
  /// <summary>
  /// Identifies whether this column is computed value.
  /// </summary>
  public bool IsComputed
  {
    get
    {
      return isComputed;
    }
    set
    {
      isComputed = value;
    }
  }
  /// <summary>
  /// If not null, this indicates the expression used to compute the default value for this column.
  /// </summary>
  public string ColumnDefault
  {
    get
    {
      return columnDefault;
    }
    set
    {
      columnDefault = value;
    }
  }
  
  /// <summary>
  /// Allows the hiding of this particular column from API selection. 
  /// </summary>
  public bool DoNotSelect
  {
    get
    {
      return doNotSelect;
    }
    set
    {
      doNotSelect = value;
    }
  }
  /// <summary>
  /// Instructs the Data Source to ignore any attempts to change the values 
  /// of this column.  This is for read-only API properties. 
  /// </summary>
  public bool DoNotChange
  {
    get
    {
      return doNotChange;
    }
    set
    {
      doNotChange = value;
    }
  }
  /// <summary>
  /// Instructs the Data Source to ignore when saving the column value.
  /// </summary>
  public bool DoNotSave
  {
    get
    {
      return doNotSave;
    }
    set
    {
      doNotSave = value;
    }
  }
  /// <summary>
  /// Instructs the Data Source to hide the sorting value of this column from the API.
  /// </summary>
  public bool DoNotSort
  {
    get
    {
      return doNotSort;
    }
    set
    {
      doNotSort = value;
    }
  }
  /// <summary>
  /// Instructs the Data Source to hide the filtering value of this column from the API.
  /// </summary>
  public bool DoNotTranslate
  {
    get
    {
      return doNotTranslate;
    }
    set
    {
      doNotTranslate = value;
    }
  }
  #endregion

  #region Internal Properties (Column)

  private string selectFormat;
  internal string SelectFormat
  {
    get
    {
      // The format is built once and cached; an explicitly assigned non-empty format is kept, and
      // assigning null or empty makes it rebuild from DataType on the next read.
      if ( string.IsNullOrEmpty( selectFormat ) )
      {
        var dataType = this.DataType?.ToLowerInvariant();

        if ( dataType == "hierarchyid" )
        {
          // A hierarchyid value is cast to text, and the alias keeps the original column name so
          // readers still find the column by that name.
          this.selectFormat = "CAST({0}" + this.DelimitedName + " AS VARCHAR(255)) AS " + this.DelimitedName;
        }
        else
        {
          // {0} is replaced by "alias." or by nothing, so a format must carry exactly one {0}
          // placeholder before the name.
          this.selectFormat = "{0}" + this.DelimitedName;
        }
      }
      return this.selectFormat;
    }
    set
    {
      this.selectFormat = value;
    }
  }
  internal string BuildSelectExpression( string tableAlias )
  {
    // With alias "t" this gives "t.[Name]"; with a null or empty alias it gives "[Name]"
    // unqualified.
    return string.Format(
      CultureInfo.InvariantCulture,
      this.SelectFormat,
      string.IsNullOrEmpty( tableAlias ) ? "" : tableAlias + "." //  Notice the tricks to replace alias with empty string.
    );
  }
  #endregion

  internal override void AppendDescription( StringBuilder x )
  {
    x.AppendFormat(
      CultureInfo.InvariantCulture,
      "    {2,-2} {0,-25}{3}{1}",
      this.Name,
      Environment.NewLine,
      this.OrdinalPosition,
      this.IsPrimaryKey ? "PK " : ( this.IsIdentity ? "ID" : "" )
    );
  }
  internal void CopyFlagsTo( Column x )
  {
    // The base data is copied before the flags; the underlying column and the Do* options are not
    // copied.
    this.CopyTo( x );

    x.IsPrimaryKey = this.IsPrimaryKey;
    x.IsNullable = this.IsNullable;
    x.IsIdentity = this.IsIdentity;
    x.IsComputed = this.IsComputed;
    x.ColumnDefault = this.ColumnDefault;
  }

  #region Computed Properties (Column)

  public bool IsRowGuid
  {
    get
    {
      // Only a primary key of DbType.Guid counts; a Guid column that is not a key gives false.
      if ( this.IsPrimaryKey )
      {
        if ( this.DbType == DbType.Guid )
        {
          return true;
        }
      }
      return false;
    }
  }
  public bool IsInsertable
  {
    get
    {
      // Identity and computed columns always get false, on any server type.
      if ( !this.IsIdentity )
      {
        //  Filter out any specific stuff:
        if ( !this.IsComputed )
        {
          // Without a DataType, or on servers other than SQL Server, no type filtering is done.
          if ( string.IsNullOrEmpty( this.DataType ) ||
               this.DbObject.Database.ServerType != DbModelServerType.SqlServer )
          {
            return true;
          }

          var dataType = this.DataType.ToUpperInvariant();

          // On SQL Server, rowversion and timestamp columns are not insertable, so this branch is
          // left empty to fall through to false.
          if ( dataType == "ROWVERSION" ||
               dataType == "TIMESTAMP" )
          {
          }
          else
          {
            return true;
          }
        }
      }
      return false;
    }
  }

  internal int UserFriendlyRank
  {
    get
    {
      var rank = 0;

      if ( !string.IsNullOrEmpty( DataType ) )
      {
        // Text columns always outrank others: a non-null char column of length 50 scores 100 + 100
        // + 50 = 250, while a non-null date scores only 30.
        if ( DataType.IndexOf( "char", StringComparison.OrdinalIgnoreCase ) >= 0 ||
             DataType.IndexOf( "string", StringComparison.OrdinalIgnoreCase ) >= 0 )
        {
          if ( !IsNullable )
          {
            rank += 100;
          }
          rank += 100;

          var v = MaxLength;
          if ( v != null )
          {
            // Lengths 20 to 255 score highest (+50), 10 to 19 give +30, under 10 give +20 and over
            // 255 give only +10; a null MaxLength adds nothing.
            if ( v.Value >= 20 && v.Value <= 255 )
            {
              rank += 50;
            }
            else if ( v.Value > 255 )
            {
              rank += 10;
            }
            else if ( v.Value >= 10 )
            {
              rank += 30;
            }
            else
            {
              rank += 20;
            }
          }
        }
        else if ( DataType.IndexOf( "date", StringComparison.OrdinalIgnoreCase ) >= 0 )
        {
          if ( !IsNullable )
          {
            rank += 30;
          }
        }
        else if ( DataType.IndexOf( "bit", StringComparison.OrdinalIgnoreCase ) < 0 &&
                  DataType.IndexOf( "bool", StringComparison.OrdinalIgnoreCase ) < 0 &&
                  !IsNullable )
        {
          rank += 20;
        }
      }
      else if ( !IsNullable )
      {
        rank += 10;
      }
      return rank;
    }
  }

  #endregion
}
