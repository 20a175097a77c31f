// Stand-in for the GZip message encoder of Microsoft's WCF samples (Microsoft.ServiceModel.Samples.GZipEncoder),
// which no package registry serves. Only the members this project calls: a binding element that wraps an inner
// message encoding and gzips the bytes the inner encoder writes (and gunzips them before the inner encoder reads).
using System;
using System.IO;
using System.IO.Compression;
using System.ServiceModel.Channels;
using System.Xml;

namespace Microsoft.ServiceModel.Samples
{
    public sealed class GZipMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        private readonly MessageEncodingBindingElement innerBindingElement;

        public GZipMessageEncodingBindingElement(MessageEncodingBindingElement innerBindingElement)
        {
            this.innerBindingElement = innerBindingElement;
        }

        public override MessageVersion MessageVersion
        {
            get { return innerBindingElement.MessageVersion; }
            set { innerBindingElement.MessageVersion = value; }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new GZipMessageEncoderFactory(innerBindingElement.CreateMessageEncoderFactory());
        }

        public override BindingElement Clone()
        {
            return new GZipMessageEncodingBindingElement((MessageEncodingBindingElement)innerBindingElement.Clone());
        }

        public override T GetProperty<T>(BindingContext context)
        {
            if (typeof(T) == typeof(XmlDictionaryReaderQuotas))
            {
                return innerBindingElement.GetProperty<T>(context);
            }
            return base.GetProperty<T>(context);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.CanBuildInnerChannelListener<TChannel>();
        }
    }

    internal sealed class GZipMessageEncoderFactory : MessageEncoderFactory
    {
        private readonly MessageEncoder encoder;

        public GZipMessageEncoderFactory(MessageEncoderFactory innerFactory)
        {
            encoder = new GZipMessageEncoder(innerFactory.Encoder);
        }

        public override MessageEncoder Encoder { get { return encoder; } }

        public override MessageVersion MessageVersion { get { return encoder.MessageVersion; } }
    }

    /// <summary>Content type and message version are the inner encoder's; only the bytes are compressed.</summary>
    internal sealed class GZipMessageEncoder : MessageEncoder
    {
        private readonly MessageEncoder innerEncoder;

        public GZipMessageEncoder(MessageEncoder innerEncoder)
        {
            this.innerEncoder = innerEncoder;
        }

        /// <summary>
        /// The library's encoder reports a gzip content type of its own here and for MediaType,
        /// while this one passes on the inner encoder's type, so the content type on the wire
        /// differs from the library's.
        /// </summary>
        public override string ContentType { get { return innerEncoder.ContentType; } }

        public override string MediaType { get { return innerEncoder.MediaType; } }

        public override MessageVersion MessageVersion { get { return innerEncoder.MessageVersion; } }

        public override bool IsContentTypeSupported(string contentType)
        {
            return innerEncoder.IsContentTypeSupported(contentType);
        }

        // The buffered forms go through the inner encoder's streamed forms: Mono's binary encoder has no buffered WriteMessage.
        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            var decompressed = new MemoryStream();
            using (var compressed = new MemoryStream(buffer.Array, buffer.Offset, buffer.Count, false))
            using (var gzip = new GZipStream(compressed, CompressionMode.Decompress))
            {
                gzip.CopyTo(decompressed);
            }
            bufferManager.ReturnBuffer(buffer.Array);

            decompressed.Position = 0;
            return innerEncoder.ReadMessage(decompressed, int.MaxValue, contentType);
        }

        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            return innerEncoder.ReadMessage(new GZipStream(stream, CompressionMode.Decompress), maxSizeOfHeaders, contentType);
        }

        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            using (var compressed = new MemoryStream())
            {
                WriteMessage(message, compressed);
                int length = (int)compressed.Length;
                byte[] buffer = bufferManager.TakeBuffer(messageOffset + length);
                Buffer.BlockCopy(compressed.GetBuffer(), 0, buffer, messageOffset, length);
                return new ArraySegment<byte>(buffer, messageOffset, length);
            }
        }

        public override void WriteMessage(Message message, Stream stream)
        {
            using (var gzip = new GZipStream(stream, CompressionMode.Compress, true))
            {
                innerEncoder.WriteMessage(message, gzip);
            }
            stream.Flush();
        }
    }
}
