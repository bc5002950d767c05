/*
 * Lists primitive data type kinds, with None as the zero default, then scalar kinds, then spatial
 * geography and geometry kinds, and Date and TimeOfDay last.
 */
namespace Galtario.Data.ODataModel
{
    enum EdmPrimitiveTypeKind
    {
        /// <summary>
        /// Values are implicit and follow declaration order, so inserting or moving a member
        /// changes every later value.
        /// </summary>
        None,
        Binary,
        Boolean,
        Byte,
        DateTimeOffset,
        Decimal,
        Double,
        Guid,
        Int16,
        Int32,
        Int64,
        SByte,
        Single,
        String,
        Stream,
        Duration,
        Geography,
        GeographyPoint,
        GeographyLineString,
        GeographyPolygon,
        GeographyCollection,
        GeographyMultiPolygon,
        GeographyMultiLineString,
        GeographyMultiPoint,
        Geometry,
        GeometryPoint,
        GeometryLineString,
        GeometryPolygon,
        GeometryCollection,
        GeometryMultiPolygon,
        GeometryMultiLineString,
        GeometryMultiPoint,
        Date,
        TimeOfDay
    }
}
