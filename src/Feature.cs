/*
 * Wraps one row of a feature class's table together with an in-memory geometry, and reads or
 * writes its attributes either by Field or by column index. Access by Field first checks that the
 * field belongs to the owning feature class. Access by index goes straight to the row.
 */
using System;
using System.Diagnostics;
using System.Data;


using PolygonLib;

namespace Melrotra.Gis.Geodatabase
{
    public class Feature
    {
        private readonly DataRow _DataRow;

        internal Feature(FeatureClass featureClass, DataRow dataRow)
        {
            Debug.Assert(featureClass != null);
            Debug.Assert(dataRow != null);

            this.FeatureClass = featureClass;
            _DataRow = dataRow;
        }

        public FeatureClass FeatureClass { get; private set; }

        /// <summary>
        /// The geometry is held only on this object and not in the row; FeatureClass.GetFeature
        /// finds a feature by this exact reference.
        /// </summary>
        public IGeometry Geometry { get; set; }

        public object GetValue(Field field)
        {
            ValidateField(field);
            return _DataRow[field.DataColumn];
        }

        /// <summary>
        /// There is no field check here, so a bad index fails in the DataRow indexer instead of in
        /// ValidateField.
        /// </summary>
        public object GetValue(int fieldIndex)
        {
            return _DataRow[fieldIndex];
        }

        public void SetValue(Field field, object value)
        {
            ValidateField(field);
            _DataRow[field.DataColumn] = value;
        }

        public void SetValue(int fieldIndex, object value)
        {
            _DataRow[fieldIndex] = value;
        }

        private void ValidateField(Field field)
        {
            if (field == null) throw new ArgumentNullException("field");

            if (!FeatureClass.Fields.Contains(field)) 
                throw new ArgumentOutOfRangeException("field", "The field is not contained in the feature class.");
        }
    }
}
