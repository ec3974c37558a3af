/*
 * Wraps a DataColumn as a named, typed attribute field. The internal constructor shares an
 * existing column. The copy constructor builds a new column that belongs to no table and copies
 * the name, type, length, default, nullability, auto-increment, uniqueness and extended
 * properties, so it can be added to another table. Name and DataType write straight through to the
 * column. SetDefaultValue gives common types a zero-like default.
 */
using System;
using System.Diagnostics;
using System.Data;

namespace Melrotra.Gis.Geodatabase
{
    public class Field
    {
        internal readonly DataColumn DataColumn;

        internal static void ValidateFieldName(string name, string paramName)
        {
            // Rejects null, empty and white-space-only names; for example "  " trims to length 0
            // and throws.
            if (name == null) throw new ArgumentNullException(paramName);
            if (name.Trim().Length == 0)
                throw new ArgumentOutOfRangeException(paramName, "The name is empty or contains only white-space characters.");
        }

        public Field(Field field)
        {
            var sourceColumn = field.DataColumn;
            DataColumn = new DataColumn(sourceColumn.ColumnName, sourceColumn.DataType);
            DataColumn.MaxLength = field.DataColumn.MaxLength;
            DataColumn.DefaultValue = field.DataColumn.DefaultValue;
            DataColumn.AllowDBNull = field.DataColumn.AllowDBNull;
            DataColumn.AutoIncrement = field.DataColumn.AutoIncrement;
            DataColumn.Unique = field.DataColumn.Unique;

            // Keys and values are copied by reference, so reference-type property values are
            // shared with the source column.
            foreach (var key in field.DataColumn.ExtendedProperties.Keys)
            {
                DataColumn.ExtendedProperties.Add(key, field.DataColumn.ExtendedProperties[key]);
            }
        }

        internal Field(DataColumn dataColumn)
        {
            Debug.Assert(dataColumn != null);

            DataColumn = dataColumn;
        }

        public string Name
        {
            get
            {
                return DataColumn.ColumnName;
            }

            set
            {
                try
                {
                    DataColumn.ColumnName = value;
                }
                catch (DuplicateNameException ex)
                {
                    // A name already used in the same table makes DataColumn raise
                    // DuplicateNameException. Its message is rethrown as an ArgumentException,
                    // without the inner exception.
                    throw new ArgumentException(ex.Message);
                }
            }
        }

        public Type DataType
        {
            get
            {
                return DataColumn.DataType;
            }

            set
            {
                DataColumn.DataType = value;
            }
        }

        internal void SetDefaultValue()
        {
            // Types not listed keep their current default. String gets null, the numeric types get
            // zero, bool gets false and DateTime gets new DateTime(0), its minimum value.
            if (DataColumn.DataType == typeof(string)) DataColumn.DefaultValue = null;
            else if (DataColumn.DataType == typeof(double)) DataColumn.DefaultValue = 0.0;
            else if (DataColumn.DataType == typeof(decimal)) DataColumn.DefaultValue = 0.0M;
            else if (DataColumn.DataType == typeof(long)) DataColumn.DefaultValue = 0L;
            else if (DataColumn.DataType == typeof(int)) DataColumn.DefaultValue = 0;
            else if (DataColumn.DataType == typeof(short)) DataColumn.DefaultValue = (short)0;
            else if (DataColumn.DataType == typeof(bool)) DataColumn.DefaultValue = false;
            else if (DataColumn.DataType == typeof(DateTime)) DataColumn.DefaultValue = new DateTime(0);
        }
    }

}
