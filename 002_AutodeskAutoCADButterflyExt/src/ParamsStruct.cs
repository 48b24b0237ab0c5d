/*
 * Holds one named part of a multipart form: a value, its kind, and, for file parts, a path whose
 * last segment becomes the uploaded filename. Instances cannot be changed after construction, and
 * the two-argument constructor makes a plain parameter with no filename.
 */
using System;
using System.Text;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class ParamsStruct
    {
        public enum ParamType
        {
            File,
            Parameter
        }
        private object _Value;
        private ParamType _Type = ParamType.Parameter;
        private string _FileName = string.Empty;
        private string _Name = string.Empty;
        public ParamsStruct(string name, object value)
        {
            _Name = name;
            _Value = value;
        }
        public ParamsStruct(string name, object value, ParamType type, string fileName)
        {
            _Name = name;
            _Value = value;
            _Type = type;
            _FileName = fileName;
        }
        public string Name
        {
            get { return _Name; }
        }
        public object Value
        {
            get { return _Value; }
        }
        /// <summary>
        /// For a file part backed by a BinaryReader, this reads from the current position up to the
        /// stream's length and decodes the bytes as UTF-8. That moves the reader forward, so a
        /// second read returns fewer bytes. Any other value is cast to string, so a value that is
        /// not a string throws here.
        /// </summary>
        public string StringValue
        {
            get
            {
                string val = string.Empty;
                switch (_Type)
                {
                    case ParamType.File:
                        BinaryReader br = _Value as BinaryReader;
                        if (br != null)
                        {
                            byte[] byteToRead = br.ReadBytes((int)br.BaseStream.Length);
                            UTF8Encoding utf8Encoding = new UTF8Encoding();
                            val = utf8Encoding.GetString(byteToRead);
                        }
                        else
                        {
                            val = (string)_Value;
                        }
                        break;
                    case ParamType.Parameter:
                        val = (string)_Value;
                        break;
                    default:
                        val = _Value.ToString();
                        break;
                }
                return val;
            }
        }
        public ParamType Type
        {
            get { return _Type; }
        }
        public string FileName
        {
            get { return _FileName; }
        }

        /// <summary>
        /// Strips the directories, so C:\work\plan.dwg becomes plan.dwg.
        /// </summary>
        public string GetOnlyFileName()
        {
            return Path.GetFileName(this._FileName);
        }
    }
}
