/*
 * Reads VAST documents into the Models classes and writes a single Ad back to XML. Both
 * serializers are built once and kept in static fields. Deserialize sends the text through a
 * reader that maps the VAST namespace to none, so namespaced VAST 4 documents match the
 * unqualified model.
 */
using Elnero.Playback.Client.Shared.Programmatic.Vast.Models;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Serializers
{
    public static class VastAdSerializer
    {
        /// <summary>
        /// Root override makes the output element &lt;Ad&gt; rather than the class name.
        /// Serializers built with a root override are not cached by .NET, so this one is kept
        /// static to avoid generating a new serializer assembly per call.
        /// </summary>
        private static readonly XmlSerializer AdSerializer = new XmlSerializer(typeof(VASTAD), new XmlRootAttribute("Ad"));
        private static readonly XmlSerializer VastSerializer = new XmlSerializer(typeof(VAST));
        /// <summary>
        /// Compared exactly; any other namespace string passes through unchanged and its elements
        /// will not match the model.
        /// </summary>
        private const string VastNamespace = "http://www.iab.com/VAST";

        /// <summary>
        ///     Writes one Ad element back as XML, without the XML declaration.
        /// </summary>
        public static string Serialize(VASTAD ad)
        {
            var names = new XmlSerializerNamespaces();
            // An empty prefix-to-empty-namespace mapping stops XmlSerializer from adding its
            // default xsi and xsd namespace declarations to the Ad element.
            names.Add(string.Empty, string.Empty);
            using (var text = new StringWriter())
            {
                // The writer must be disposed before text.ToString(), as disposing flushes its
                // buffered output into the StringWriter.
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    AdSerializer.Serialize(writer, ad, names);
                return text.ToString();
            }
        }

        /// <summary>
        ///     Reads a VAST document. VAST 4's default namespace is read as no namespace.
        /// </summary>
        /// <exception cref="InvalidOperationException">The text is not a VAST document.</exception>
        public static VAST Deserialize(string xml)
        {
            // A null xml throws ArgumentNullException from StringReader; malformed XML or an
            // unexpected root element surfaces as InvalidOperationException from Deserialize.
            using (var reader = new VastNamespaceIgnorantReader(new StringReader(xml)))
                return (VAST)VastSerializer.Deserialize(reader);
        }

        /// <summary>
        /// Overrides only NamespaceURI; every other part of reading is XmlTextReader's.
        /// </summary>
        private class VastNamespaceIgnorantReader : XmlTextReader
        {
            public VastNamespaceIgnorantReader(TextReader input)
                : base(input)
            {
                // A DOCTYPE is skipped instead of processed, so entities it declares are not
                // expanded and its presence does not stop the read.
                DtdProcessing = DtdProcessing.Ignore;
            }

            public override string NamespaceURI
            {
                // XmlSerializer matches elements by local name and NamespaceURI, so reporting an
                // empty namespace for VastNamespace lets a namespaced VAST root and its children
                // bind to the unqualified classes.
                get { return base.NamespaceURI == VastNamespace ? string.Empty : base.NamespaceURI; }
            }
        }
    }
}
