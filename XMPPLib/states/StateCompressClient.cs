/*
 * Runs the client side of stream compression. When a features list offers a known method, it sends
 * a compress request; on the server's compressed answer, it swaps the connection for zlib streams
 * in both directions; on a failure answer, it throws. compressstate only moves forward from None
 * to Requested to Compressed, so each step runs once, and answers that arrive out of order get
 * false. After the swap it throws ResetStreamException instead of returning, as the SASL and TLS
 * states do after they change the stream. StreamRWJoin joins the two one-way zlib streams into
 * one, and ZlibStreamFixed lets reads return without waiting for a full buffer.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zlib;
using XMPPLib.messages;

namespace XMPPLib.states
{
    class StateCompressClient : StateIdle
    {
        /// <summary>
        /// XEP-0138 methods by their wire names.
        /// </summary>
        public enum CompressMethods
        {
            /// <summary>
            /// Enum names are compared with the offered wire names, so each member's spelling must
            /// match the method name exactly.
            /// </summary>
            zlib
        }

        public enum CompressState
        {
            None,
            Requested,
            Compressed
        }

        /// <summary>
        /// Never set back to None here, so compression is negotiated at most once per instance.
        /// </summary>
        public CompressState compressstate = CompressState.None;

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            if (message is MessageStreamFeatures && (message as MessageStreamFeatures).CompressionMechanisms != null && compressstate == CompressState.None)
            {
                // An offer of "lzw", "zlib" picks "zlib"; among known methods, the server's order
                // decides.
                string method = (message as MessageStreamFeatures).CompressionMechanisms.FirstOrDefault(m => Enum.GetNames(typeof(CompressMethods)).Contains(m));
                // When no method is known, this returns false as for an unhandled message, and the
                // state stays None.
                if (method == null) return false;

                client.stream.Write(new MessageCompress() { Method = method });
                compressstate = CompressState.Requested;
                return true;
            }
            if (message is MessageCompressed && compressstate == CompressState.Requested)
            {
                // Both zlib streams wrap the same BaseStream: reads inflate what arrives, and
                // writes deflate what is sent. FlushType.Sync makes each flush emit a complete
                // block, so the server can decode a stanza without waiting for more data.
                client.stream.ResetStream(new StreamRWJoin(
                    new ZlibStreamFixed(client.stream.BaseStream, CompressionMode.Decompress, CompressionLevel.Default) { FlushMode = FlushType.Sync },
                    new ZlibStream(client.stream.BaseStream, CompressionMode.Compress) { FlushMode = FlushType.Sync }));
                compressstate = CompressState.Compressed;
                // The state is set before the throw, so a repeated compressed answer is ignored.
                throw new ResetStreamException();
            }
            if (message is MessageCompressFailure && compressstate == CompressState.Requested)
            {
                // Only a failure that answers our request throws; one arriving in another state
                // returns false.
                throw new InvalidOperationException("The server was unable to compress the stream: " + (message as MessageCompressFailure).ErrorSummary);
            }
            return false;
        }

        /// <summary>
        /// One stream that reads from one stream and writes to another.
        /// </summary>
        public class StreamRWJoin : Stream
        {
            /// <summary>
            /// Read and write sides; only the write side is flushed, because reads have nothing to
            /// flush.
            /// </summary>
            private readonly Stream iRead;
            private readonly Stream iWrite;

            public StreamRWJoin(Stream read, Stream write)
            {
                iRead = read;
                iWrite = write;
            }

            /// <summary>
            /// Reports both reading and writing without asking the inner streams; seeking, length
            /// and position are not supported.
            /// </summary>
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return iRead.Read(buffer, offset, count);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                iWrite.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                iWrite.Flush();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Disposing the join disposes both inner streams.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    iRead.Dispose();
                    iWrite.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// A decompressing ZlibStream whose Read returns as soon as some data is inflated.
        /// ZlibStream's own Read keeps reading the captive stream until the caller's buffer is
        /// full or the input ends, which on a network stream waits for data the peer only sends
        /// after an answer.
        /// </summary>
        public class ZlibStreamFixed : ZlibStream
        {
            /// <summary>
            /// Used only for reading; the base constructor still builds the inherited stream, but
            /// Read here uses iInput and iCodec instead.
            /// </summary>
            private readonly Stream iInput;
            /// <summary>
            /// A separate inflater, so the decompression state between calls lives here and not in
            /// the base stream.
            /// </summary>
            private readonly ZlibCodec iCodec = new ZlibCodec(CompressionMode.Decompress);
            /// <summary>
            /// Compressed bytes from the network. Bytes not yet inflated stay here between Read
            /// calls, because NextIn and AvailableBytesIn are kept.
            /// </summary>
            private readonly byte[] iBuffer = new byte[8192];

            public ZlibStreamFixed(Stream stream, CompressionMode mode, CompressionLevel level)
                : base(stream, mode, level)
            {
                iInput = stream;
                iCodec.InputBuffer = iBuffer;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Inflate writes straight into the caller's buffer, starting at offset and filling
                // at most count bytes.
                iCodec.OutputBuffer = buffer;
                iCodec.NextOut = offset;
                iCodec.AvailableBytesOut = count;
                while (true)
                {
                    int rc = iCodec.Inflate(FlushType.None);
                    // count - AvailableBytesOut is the number of bytes produced. Asked for 4096
                    // with 300 bytes inflated, AvailableBytesOut is 3796, and Read returns 300
                    // without reading the network again. At the end of the stream it returns
                    // whatever it has, which may be 0.
                    if (count - iCodec.AvailableBytesOut > 0 || rc == ZlibConstants.Z_STREAM_END)
                        return count - iCodec.AvailableBytesOut;
                    // Z_BUF_ERROR means no progress was possible, which here only means more input
                    // is needed; any other code besides Z_OK is an error.
                    if (rc != ZlibConstants.Z_OK && rc != ZlibConstants.Z_BUF_ERROR)
                        throw new ZlibException("Inflating: " + iCodec.Message);
                    if (iCodec.AvailableBytesIn == 0)
                    {
                        // Only now, with nothing left to inflate, wait for the peer.
                        int read = iInput.Read(iBuffer, 0, iBuffer.Length);
                        // The connection has closed, so Read reports the end of the stream.
                        if (read == 0) return 0;
                        // Fresh input always fills iBuffer from 0, since all earlier input has
                        // been consumed.
                        iCodec.NextIn = 0;
                        iCodec.AvailableBytesIn = read;
                    }
                }
            }
        }
    }
}
