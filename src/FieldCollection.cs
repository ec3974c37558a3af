/*
 * Exposes a DataTable's column collection as a list of Field wrappers. The constructor wraps each
 * existing DataColumn in order, and Add appends to both lists, so a position in _Fields matches
 * the same column's position in _DataColumnCollection. The name lookups search the column
 * collection and reuse that index to pick the Field.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Melrotra.Gis.Geodatabase
{
    public class FieldCollection : IEnumerable<Field>
    {
        internal FieldCollection(DataColumnCollection dataColumnCollection)
        {
            // In release builds the assert is compiled out, so a null argument fails at the Count
            // read with a NullReferenceException.
            Debug.Assert(dataColumnCollection != null);
            _DataColumnCollection = dataColumnCollection;
            _Fields = new List<Field>(_DataColumnCollection.Count);
            foreach (DataColumn dataColumn in _DataColumnCollection)
            {
                _Fields.Add(new Field(dataColumn));
            }
        }

        public IEnumerator<Field> GetEnumerator()
        {
            return _Fields.GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return _Fields.GetEnumerator();
        }

        public int Count
        {
            get
            {
                return _Fields.Count;
            }
        }

        public Field this[int index]
        {
            get
            {
                return _Fields[index];
            }
        }

        public Field this[string name]
        {
            get
            {
                Field.ValidateFieldName(name, "name");
                var index = _DataColumnCollection.IndexOf(name);
                // This relies on the two lists sharing positions: the index found by name selects
                // the matching Field. An unknown name yields null rather than throwing.
                return (index == -1) ? null : _Fields[index];
            }
        }

        public int IndexOf(string fieldName)
        {
            Field.ValidateFieldName(fieldName, "fieldName");
            // Returns -1 when no column has that name.
            return _DataColumnCollection.IndexOf(fieldName);
        }

        public bool Contains(string name)
        {
            Field.ValidateFieldName(name, "name");
            return _DataColumnCollection.Contains(name);
        }

        public bool Contains(Field field)
        {
            if (field == null)
                throw new ArgumentNullException("field");
            // This uses the list's equality test on Field objects, not the name lookup used by
            // Contains(string).
            return _Fields.Contains(field);
        }

        public void Add(Field field)
        {
            if (field == null)
                throw new ArgumentNullException("field");
            if (Contains(field.Name))
                throw new ArgumentOutOfRangeException("field", "The collection already contains a Field with the same name");
            // A column that already belongs to a table cannot join a second DataColumnCollection,
            // so this is checked before either list changes.
            if (field.DataColumn.Table != null)
                throw new ArgumentOutOfRangeException("field", "The specified Field is contained in another FieldCollection");

            // The column is added first, so if DataColumnCollection.Add throws, _Fields is left
            // untouched and both lists stay in step.
            _DataColumnCollection.Add(field.DataColumn);
            _Fields.Add(field);
        }

        private readonly DataColumnCollection _DataColumnCollection;
        private readonly List<Field> _Fields;
    }
}
