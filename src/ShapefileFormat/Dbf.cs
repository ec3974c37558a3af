/*
 * Reads and writes dBASE version 3 table files as DataTables, with one file per table, named after
 * the table, in a given directory. Read parses the 32-byte file header and the 32-byte column
 * descriptors into typed DataColumns, then decodes each fixed-width text record by its column's
 * type. Create works the other way: it first fixes every column's width from its type, its saved
 * width or its longest value, then writes the header, the descriptors, space-padded records and an
 * end marker. Widths and decimal places read from a file are kept in each numeric column's
 * ExtendedProperties, so a table that is read and written again keeps its numeric widths.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Diagnostics;

namespace Melrotra.Gis.Geodatabase.ShapefileFormat
{
    internal static class Dbf
    {
        /// <summary>
        /// Numbers are parsed and formatted with this culture so the decimal separator is a dot
        /// whatever the machine's culture is.
        /// </summary>
        private static readonly CultureInfo NumberCulture = new CultureInfo("en-us");

        private const string DbfFileExtension = ".dbf";
        /// <summary>
        /// Reading compares this with the low three bits of the first header byte, while creating
        /// writes it as the whole byte.
        /// </summary>
        private const byte DbfVersion = 3;
        private const byte ColumnNameMaxLength = 10;
        private const byte HeaderEndByte = 13;
        private const byte ColumnNamePaddingByte = 0;
        private const byte ValuePaddingByte = 0x20;
        /// <summary>
        /// Each record starts with one flag byte: a space for a live record, an asterisk for a
        /// deleted one.
        /// </summary>
        private const byte UndeletedRecordStartByte = 0x20;
        private const byte DeletedRecordStartByte = 0x2A;
        private const byte DoubleMaxLength = 24;
        /// <summary>
        /// Numeric columns narrower than this are read as float or short instead of double or
        /// decimal.
        /// </summary>
        private const byte DoubleMinLength = 5;
        private const byte DoubleDecPlaces = 16;
        private const byte FloatMaxLength = 14;
        private const byte FloatDecPlaces = 7;
        private const byte DecimalMaxLength = 36;
        private const byte DecimalDecPlaces = 29;
        private const byte LongMaxLength = 20;
        private const byte IntMaxLength = 11;
        private const byte UintMaxLength = 10;
        private const byte ShortMaxLength = 6;
        private const byte UshortMaxLength = 5;
        private const byte ByteMaxLength = 3;

        /// <summary>
        /// Keys under which a numeric column stores the width and decimal places read from a file,
        /// looked up again when writing.
        /// </summary>
        private const string ColumnSizePropName = "ColumnSize";
        private const string DecimalPlacesPropName = "DecimalPlaces";

        public static DataTable Read(string directoryPath, string tableName)
        {
            Debug.Assert(!string.IsNullOrEmpty(directoryPath));
            Debug.Assert(!string.IsNullOrEmpty(tableName));

            DataTable table = new DataTable(tableName);
            using (BinaryReader reader = new BinaryReader(
                new BufferedStream(
                    new FileStream(
                        GetDbfFilePath(directoryPath, tableName),
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read))))
            {
                int[] columnSizes;
                int rowCount, rowSize;
                // The header leaves the reader at the first record and gives one width per column,
                // in column order.
                ReadHeader(reader, table, out columnSizes, out rowCount, out rowSize);
                for (int i = 0; i < rowCount; i++)
                {
                    DataRow row = table.NewRow();
                    byte deletionFlag = reader.ReadByte();
                    if (deletionFlag == UndeletedRecordStartByte)
                    {
                        for (int j = 0; j < columnSizes.Length; j++)
                        {
                            string str = ReadString(reader, columnSizes[j]);
                            object value = null;
                            Type columnType = table.Columns[j].DataType;
                            if (columnType == typeof(string))
                            {
                                // String values keep leading spaces; only the trailing space
                                // padding is removed.
                                value = str.TrimEnd((char)ValuePaddingByte);
                            }
                            else if (IsEmptyOrContainsOnlySpaces(str))
                            {
                                // A blank numeric field becomes DBNull; a zero-width field counts
                                // as blank too.
                                value = DBNull.Value;
                            }
                            else if (columnType == typeof(double))
                            {
                                value = double.Parse(str, NumberCulture.NumberFormat);
                            }
                            else if (columnType == typeof(float))
                            {
                                value = float.Parse(str, NumberCulture.NumberFormat);
                            }
                            else if (columnType == typeof(decimal))
                            {
                                value = decimal.Parse(str, NumberCulture.NumberFormat);
                            }
                            else if (columnType == typeof(short))
                            {
                                // ReadColumnInfo chooses short only for fields under five
                                // characters with no decimals, e.g. a width of 4 holds at most
                                // 9999.
                                value = short.Parse(str, NumberCulture.NumberFormat);
                            }
                            else
                            {
                                Debug.Fail("The type is not supported");
                            }
                            row[j] = value;
                        }
                    }
                    else if (deletionFlag != DeletedRecordStartByte)
                    {
                        // Any flag byte other than a space or an asterisk means the stream is not
                        // at a record start, so reading stops with an error.
                        throw new FormatException("Record start byte is wrong");
                    }
                    else
                    {
                        // A deleted record is skipped by moving past its remaining rowSize - 1
                        // bytes, since the flag byte is already read; the row added below then
                        // holds no values.
                        reader.BaseStream.Seek(rowSize - 1, SeekOrigin.Current);
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }

        /// <summary>
        /// Returns true for an empty string as well, since the loop then never runs.
        /// </summary>
        private static bool IsEmptyOrContainsOnlySpaces(string str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] != ' ')
                    return false;
            }
            return true;
        }

        private static void ReadHeader(BinaryReader reader, DataTable table, out int[] columnSizes, out int rowCount, out int rowSize)
        {
            byte version = reader.ReadByte();
            // Only the low three bits hold the version and higher bits are ignored, e.g. 0x83
            // passes.
            if ((version & 0x07) != DbfVersion)
                throw new FormatException("The DBF version is not 3");
            byte year = reader.ReadByte();
            byte month = reader.ReadByte();
            byte day = reader.ReadByte();
            rowCount = reader.ReadInt32();
            // The header length in bytes, which is also the offset of the first record.
            short firstRecordStart = reader.ReadInt16();
            // The record length, which includes the one flag byte.
            rowSize = reader.ReadInt16();
            // Skips the rest of the 32-byte file header.
            reader.BaseStream.Seek(32, SeekOrigin.Begin);
            // The header is 32 bytes of file header, 32 bytes per descriptor and one terminator
            // byte, so a header length of 97 gives (97 - 33) / 32 = 2 columns.
            int columnCount = (firstRecordStart - 33) / 32;
            columnSizes = new int[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                ReadColumnInfo(reader, table, out columnSizes[i]);
            }
            // Exactly one 0x0D byte must follow the descriptors; a wrong column count derived
            // above shows up here.
            if (reader.ReadByte() != HeaderEndByte)
                throw new FormatException("Header end byte is wrong.");
        }

        /// <summary>
        /// Reads one 32-byte field descriptor, made of 11 name bytes, a type byte, 4 skipped bytes,
        /// 2 size bytes and 14 skipped bytes, and adds the matching column to the table.
        /// </summary>
        private static void ReadColumnInfo(BinaryReader reader, DataTable table, out int columnSize)
        {
            string colName = ReadString(reader, 11);
            int nullIndex = colName.IndexOf('\0');
            // The 11-byte name field must hold a NUL terminator, so names are at most 10
            // characters.
            if (nullIndex == -1)
                throw new FormatException("Byte after column name is wrong.");
            colName = colName.Substring(0, nullIndex);
            char colType = (char)reader.ReadByte();
            reader.BaseStream.Seek(4, SeekOrigin.Current);
            int decimalPlaces = 0;
            if (colType == 'C')
            {
                // For character fields the length and decimal-count bytes are read together as one
                // little-endian 16-bit width, allowing widths above 255; e.g. bytes 0x2C 0x01 give
                // 300.
                columnSize = reader.ReadInt16();
            }
            else
            {
                columnSize = reader.ReadByte();
                decimalPlaces = reader.ReadByte();
            }

            reader.BaseStream.Seek(14, SeekOrigin.Current);

            Type columnType = null;
            // N and F fields choose a type by width and decimals: width 3 with 0 decimals gives
            // short, width 4 with 2 decimals gives float, width 10 with 2 decimals gives double,
            // and more than 16 decimals give decimal. Every other type letter is read as text.
            if (colType == 'N' || colType == 'F')
            {
                if (columnSize < DoubleMinLength)
                {
                    columnType = decimalPlaces > 0 ? typeof(float) : typeof(short);
                }
                else
                {
                    columnType = decimalPlaces <= DoubleDecPlaces ? typeof(double) : typeof(decimal);
                }
            }
            else
            {
                columnType = typeof(string);
            }

            DataColumn column = table.Columns.Add(colName, columnType);
            if (columnType == typeof(string))
            {
                // Text widths go into MaxLength, which GetColumnSize reads back when writing.
                column.MaxLength = columnSize;
            }
            else
            {
                // Numeric widths are stored as properties so that Create writes the same width and
                // decimals instead of the type defaults.
                column.ExtendedProperties.Add(ColumnSizePropName, columnSize);
                column.ExtendedProperties.Add(DecimalPlacesPropName, decimalPlaces);
            }
        }

        /// <summary>
        /// Maps each byte to the char with the same code, one char per byte, with no text decoding.
        /// </summary>
        private static string ReadString(BinaryReader reader, int byteCount)
        {
            byte[] bytes = reader.ReadBytes(byteCount);
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < byteCount; i++)
            {
                str.Append((char)bytes[i]);
            }
            return str.ToString();
        }

        public static void Create(string directoryPath, DataTable dataTable)
        {
            Debug.Assert(!string.IsNullOrEmpty(directoryPath));
            Debug.Assert(dataTable != null);
            Debug.Assert(!string.IsNullOrEmpty(dataTable.TableName));
            // Widths are worked out before the file is opened, because variable widths need a pass
            // over all rows and the header needs their sum.
            int[] columnSizes = GetColumnSizes(dataTable);
            // FileMode.Create replaces any existing file of the same name.
            using (BinaryWriter writer = new BinaryWriter(
                        new BufferedStream(
                            new FileStream(
                                GetDbfFilePath(directoryPath, dataTable.TableName),
                                FileMode.Create))))
            {
                WriteHeader(writer, dataTable, columnSizes);
                foreach (DataRow row in dataTable.Rows)
                {
                    // Every row is written as a live record.
                    writer.Write(UndeletedRecordStartByte);
                    for (int i = 0; i < columnSizes.Length; i++)
                    {
                        string str = "";
                        // DBNull values stay empty and so become a field of all spaces, which Read
                        // turns back into DBNull for numeric columns.
                        if (row[i] != DBNull.Value)
                        {
                            Type columnType = dataTable.Columns[i].DataType;
                            if (columnType == typeof(double))
                            {
                                str = ((double)row[i]).ToString(NumberCulture.NumberFormat);
                            }
                            else if (columnType == typeof(float))
                            {
                                str = ((float)row[i]).ToString(NumberCulture.NumberFormat);
                            }
                            else if (columnType == typeof(decimal))
                            {
                                str = ((decimal)row[i]).ToString(NumberCulture.NumberFormat);
                            }
                            else
                            {
                                // Other types, strings and integers included, are written with
                                // their default ToString.
                                str = row[i].ToString();
                            }
                        }
                        // Values are left-aligned and padded with spaces to the column width;
                        // longer values are cut to that width.
                        WriteStringValue(writer.BaseStream, str, columnSizes[i], ValuePaddingByte);
                    }
                }
                // The byte 0x1A marks the end of the data after the last record.
                writer.Write((byte)26);
            }
        }

        /// <summary>
        /// Writes the 32-byte file header, one descriptor per column and the 0x0D terminator, in
        /// the layout ReadHeader expects.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, DataTable table, int[] columnSizes)
        {
            Debug.Assert(columnSizes.Length == table.Columns.Count);
            writer.Write(DbfVersion);
            DateTime now = DateTime.Now;
            // The year is stored as years since 1900.
            writer.Write((byte)(now.Year - 1900));
            writer.Write((byte)now.Month);
            writer.Write((byte)now.Day);
            writer.Write(table.Rows.Count);
            // Header length is 32 bytes of file header, 32 per descriptor and 1 terminator byte,
            // e.g. 3 columns give 129.
            writer.Write((short)(33 + table.Columns.Count * 32));
            // Record length is all field widths plus the flag byte, e.g. widths 10 and 24 give 35.
            writer.Write((short)(columnSizes.Sum() + 1));
            // Four zero ints and the zero bytes after them fill the remaining 20 bytes of the
            // 32-byte header.
            for (int i = 0; i < 4; i++)
            {
                writer.Write(0);
            }
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)0);
            for (int i = 0; i < table.Columns.Count; i++)
            {
                WriteColumnInfo(writer, table.Columns[i], columnSizes[i]);
            }
            writer.Write(HeaderEndByte);
        }

        private static void WriteColumnInfo(BinaryWriter writer, DataColumn column, int columnSize)
        {
            // Names longer than 10 characters are cut; shorter ones are padded with NUL bytes.
            WriteStringValue(writer.BaseStream, column.ColumnName,
                ColumnNameMaxLength, ColumnNamePaddingByte);
            // The 11th name byte is always NUL, which ReadColumnInfo requires.
            writer.Write(ColumnNamePaddingByte);
            bool isCharacter = false;
            // Only the listed numeric types are stored as N; every other type, bool and DateTime
            // included, becomes a character field.
            if (column.DataType != typeof(decimal) &&
                column.DataType != typeof(double) &&
                column.DataType != typeof(float) &&
                column.DataType != typeof(long) &&
                column.DataType != typeof(int) &&
                column.DataType != typeof(uint) &&
                column.DataType != typeof(short) &&
                column.DataType != typeof(ushort) &&
                column.DataType != typeof(byte))
            {
                writer.Write((byte)'C');
                isCharacter = true;
            }
            else
            {
                writer.Write((byte)'N');
            }
            // An int zero fills the 4 bytes that ReadColumnInfo skips after the type letter.
            writer.Write(0);
            if (isCharacter)
            {
                // Character widths use both size bytes as one 16-bit value, the inverse of
                // ReadColumnInfo.
                writer.Write((short)columnSize);
            }
            else
            {
                writer.Write((byte)columnSize);
                writer.Write((byte)GetDecimalPlaces(column));
            }
            // Fourteen zero bytes complete the 32-byte descriptor.
            for (int i = 0; i < 14; i++)
            {
                writer.Write((byte)0);
            }
        }

        /// <summary>
        /// Writes exactly size bytes: each char is cast to a byte, and positions past the value's
        /// end get the padding byte, e.g. "abc" at size 5 gives abc plus two padding bytes.
        /// </summary>
        private static void WriteStringValue(Stream stream, string value, int size, byte paddingCharacter)
        {
            for (int i = 0; i < size; i++)
            {
                stream.WriteByte(i < value.Length ? (byte)value[i] : paddingCharacter);
            }
        }

        /// <summary>
        /// Computes each column's field width from its type or saved width; columns without a fixed
        /// width take the longest ToString length found in the rows.
        /// </summary>
        private static int[] GetColumnSizes(DataTable table)
        {
            int columnCount = table.Columns.Count;
            int[] columnSizes = new int[columnCount];
            int[] variableColumnSizes = new int[columnCount];
            bool done = true;
            for (int i = 0; i < columnCount; i++)
            {
                // -1 marks a column whose width comes from the longest value in the rows, and is
                // at least one character. This applies to strings with MaxLength -1 and to types
                // with no known width.
                columnSizes[i] = variableColumnSizes[i] = GetColumnSize(table.Columns[i]);
                if (variableColumnSizes[i] == -1)
                {
                    // Variable columns start at 1, so a column of only empty or null values still
                    // gets one byte.
                    columnSizes[i] = 1;
                    done = false;
                }
            }
            if (!done)
            {
                // This pass runs only when a variable column exists; e.g. the values "ab" and
                // "abcde" in an unlimited string column give width 5.
                foreach (DataRow row in table.Rows)
                {
                    for (int i = 0; i < columnCount; i++)
                    {
                        if (variableColumnSizes[i] == -1)
                        {
                            // DBNull gives an empty string here, so nulls add no width.
                            int valueLen = row[i].ToString().Length;
                            if (valueLen > columnSizes[i])
                            {
                                columnSizes[i] = valueLen;
                            }
                        }
                    }
                }
            }
            return columnSizes;
        }

        /// <summary>
        /// Returns -1 when the width must come from the data: DataColumn.MaxLength is -1 for
        /// unlimited strings, and unlisted types fall through to -1.
        /// </summary>
        private static int GetColumnSize(DataColumn column)
        {
            int size = -1;
            // Strings are checked before the saved property, so their MaxLength always decides
            // their width.
            if (column.DataType == typeof(string))
            {
                size = column.MaxLength;
            }
            else if (column.ExtendedProperties.ContainsKey(ColumnSizePropName))
            {
                // A width read from a file takes precedence over the type's default width.
                size = (int)column.ExtendedProperties[ColumnSizePropName];
            }
            else if (column.DataType == typeof(decimal))
            {
                size = DecimalMaxLength;
            }
            else if (column.DataType == typeof(double))
            {
                size = DoubleMaxLength;
            }
            else if (column.DataType == typeof(float))
            {
                size = FloatMaxLength;
            }
            else if (column.DataType == typeof(long) ||
                column.DataType == typeof(ulong))
            {
                size = LongMaxLength;
            }
            else if (column.DataType == typeof(int))
            {
                size = IntMaxLength;
            }
            else if (column.DataType == typeof(uint))
            {
                size = UintMaxLength;
            }
            else if (column.DataType == typeof(short))
            {
                size = ShortMaxLength;
            }
            else if (column.DataType == typeof(ushort))
            {
                size = UshortMaxLength;
            }
            else if (column.DataType == typeof(byte))
            {
                size = ByteMaxLength;
            }
            else if (column.DataType == typeof(bool))
            {
                // A bool column is one character wide, so True and False are written as their
                // first letters T and F.
                size = 1;
            }
            return size;
        }

        /// <summary>
        /// Saved decimal places come first; otherwise the floating types get their defaults and
        /// every other type gets 0.
        /// </summary>
        private static int GetDecimalPlaces(DataColumn column)
        {
            int decPlaces = 0;
            if (column.ExtendedProperties.ContainsKey(DecimalPlacesPropName))
            {
                decPlaces = (int)column.ExtendedProperties[DecimalPlacesPropName];
            }
            else if (column.DataType == typeof(decimal))
            {
                decPlaces = DecimalDecPlaces;
            }
            else if (column.DataType == typeof(double))
            {
                decPlaces = DoubleDecPlaces;
            }
            else if (column.DataType == typeof(float))
            {
                decPlaces = FloatDecPlaces;
            }
            return decPlaces;
        }

        private static string GetDbfFilePath(string directoryPath, string tableName)
        {
            // The table name plus .dbf is the file name, so Read and Create use the same file for
            // the same table name.
            return Path.Combine(directoryPath, tableName + DbfFileExtension);
        }
    }
}
