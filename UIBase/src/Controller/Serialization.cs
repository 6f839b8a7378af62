/*
 * DataContractSerializer helpers for several tasks. They write objects as indented UTF-8 XML,
 * either to a string or to a file. They read objects back from a stream or from a string, and the
 * string can be rewritten before parsing. One helper writes a file under an EngineInput root with
 * raw trailing XML appended. Another hashes the serialized form of two objects with SHA-256.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace UIBase.Controller
{
    public class Serialization
    {
        public static int StreamReadBufferSize = 1048576; // 1 megabyte
        /// <summary>
        /// These are static and mutable; ToXMLFile uses StreamWriteBufferSize as its StreamWriter
        /// buffer size.
        /// </summary>
        public static int StreamWriteBufferSize = 1048576; // 1 megabyte

        public const string NamespaceCB = "http://www.brinetro.com/schema-elmerio";

        public const string NamespacePM = "";

        public static string ToXML<T>(T obj)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // A plain StringWriter reports UTF-16. Overriding its Encoding makes XmlWriter declare
            // utf-8 in the output.
            StringWriter writer = new StringWriterWithEncoding(Encoding.UTF8);
            // The XmlWriter must be disposed before ToString so that its buffered output is
            // flushed into the StringWriter.
            using (var xmlWriter = XmlWriter.Create(writer, settings))
            {
                serializer.WriteObject(xmlWriter, obj);
            }
            return writer.ToString();
        }

        public static T FromXML<T>(Stream xmlStream)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));

            return (T)serializer.ReadObject(xmlStream);
        }

        public static T FromXML<T>(string xml, Func<string, string> Replacer = null)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            // When Replacer is given, it transforms the whole XML text before any parsing starts.
            using (XmlReader reader = XmlReader.Create(new StringReader(Replacer == null ? xml : Replacer(xml))))
            {
                return (T)serializer.ReadObject(reader);
            }
        }

        public static void ToXMLFile<T>(string path, T obj)
        {
            // Passing false overwrites any existing file. Encoding.UTF8 writes a byte-order mark,
            // followed by the utf-8 XML produced by ToXML.
            using (var sw = new StreamWriter(path, false, Encoding.UTF8, StreamWriteBufferSize))
            {
                sw.Write(ToXML(obj));
            }
        }

        /// <summary>
        /// To write a block of data such as data parameters, which can not be proceeded as a whole, we need to separately call 
        /// WriteObjectContent to finish the task.
        /// </summary>
        public static void ToXML<T>(string path, T obj, string concatEnd = "")
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            XmlWriterSettings setting = new XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8 };
            // FileMode.Create replaces any existing file at path.
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (XmlWriter writer = XmlWriter.Create(fs, setting))
            {
                // WriteObjectContent writes only obj's members without its own root element, so
                // EngineInput supplies the root. concatEnd goes in unescaped, after those members
                // and before the closing tag, so it must be well-formed XML.
                writer.WriteStartElement("EngineInput");

                serializer.WriteObjectContent(writer, obj);

                writer.WriteRaw(concatEnd);

                writer.WriteEndElement();

                writer.Flush();
            }
        }

        public static string ComputeSerializationSHA256<T1, T2>(T1 obj1, T2 obj2)
        {
            using (var sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider())
            {
                using (var cs = new System.Security.Cryptography.CryptoStream(System.IO.Stream.Null,
                    sha256, System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    // The serializers use each object's runtime type rather than T1 or T2, so
                    // derived members are included. A null argument throws at GetType.
                    DataContractSerializer serializer1 = new DataContractSerializer(obj1.GetType());
                    DataContractSerializer serializer2 = new DataContractSerializer(obj2.GetType());

                    serializer1.WriteObject(cs, obj1);
                    // Both objects are fed into one hash stream, so the digest covers obj1's XML
                    // followed by obj2's XML.
                    serializer2.WriteObject(cs, obj2);

                    // FlushFinalBlock completes the hash; sha256.Hash is not available before this
                    // call.
                    cs.FlushFinalBlock();

                    var hash = sha256.Hash;

                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hash)
                    {
                        // The 32 hash bytes become 64 lowercase hex characters, e.g. byte 0x0A
                        // gives "0a".
                        sb.Append(b.ToString("x2"));
                    }

                    return sb.ToString();
                }
            }
        }

        private sealed class StringWriterWithEncoding : StringWriter
        {
            private readonly Encoding encoding;

            public StringWriterWithEncoding(Encoding encoding)
            {
                this.encoding = encoding;
            }

            public override Encoding Encoding
            {
                get { return encoding; }
            }
        }
    }
}
