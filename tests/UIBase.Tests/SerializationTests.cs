using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Linq;
using UIBase.Controller;
using Xunit;

namespace UIBase.Tests
{
    public class SerializationTests
    {
        /// <summary>
        /// NamespaceCB is the namespace the EngineInput test looks up the Name element in.
        /// </summary>
        [DataContract(Namespace = Serialization.NamespaceCB)]
        public class Settings
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public double Resolution { get; set; }
        }

        [Fact]
        public void ObjectToXmlAndBack()
        {
            var xml = Serialization.ToXML(new Settings { Name = "city", Resolution = 0.25 });
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);

            var back = Serialization.FromXML<Settings>(xml);
            Assert.Equal("city", back.Name);
            Assert.Equal(0.25, back.Resolution);

            // The second argument rewrites the XML text before it is read back.
            var renamed = Serialization.FromXML<Settings>(xml, s => s.Replace(">city<", ">town<"));
            Assert.Equal("town", renamed.Name);

            var path = Path.GetTempFileName();
            try
            {
                Serialization.ToXMLFile(path, back);
                using (var stream = File.OpenRead(path))
                {
                    Assert.Equal(0.25, Serialization.FromXML<Settings>(stream).Resolution);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void EngineInputFileWrapsContentAndTail()
        {
            var path = Path.GetTempFileName();
            try
            {
                // The file starts longer than the output. Any leftover "x" would make
                // XDocument.Load fail, so the file must be rewritten whole.
                File.WriteAllText(path, new string('x', 5000));
                Serialization.ToXML(path, new Settings { Name = "mesh", Resolution = 2 }, "<Tail>1</Tail>");
                var root = XDocument.Load(path).Root;
                // The object's members sit under an EngineInput root. The tail is added as raw XML
                // next to them.
                Assert.Equal("EngineInput", root.Name.LocalName);
                XNamespace ns = Serialization.NamespaceCB;
                Assert.Equal("mesh", (string)root.Element(ns + "Name"));
                // The tail keeps no namespace, unlike the data contract members.
                Assert.Equal("1", (string)root.Element("Tail"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Sha256OfTwoObjectsFollowsOrderAndContent()
        {
            var a = new Settings { Name = "a" };
            var b = new Settings { Name = "b" };
            var hash = Serialization.ComputeSerializationSHA256(a, b);
            // The hash is 64 lowercase hex digits, one pair for each of the 32 bytes.
            Assert.Matches("^[0-9a-f]{64}$", hash);
            // New objects with equal content give the same hash, so the hash follows the
            // serialized text, not the instances.
            Assert.Equal(hash, Serialization.ComputeSerializationSHA256(new Settings { Name = "a" }, new Settings { Name = "b" }));
            // Swapping the two objects changes the hash.
            Assert.NotEqual(hash, Serialization.ComputeSerializationSHA256(b, a));
            Assert.NotEqual(hash, Serialization.ComputeSerializationSHA256(a, new Settings { Name = "b", Resolution = 1 }));
        }
    }
}
