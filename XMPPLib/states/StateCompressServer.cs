/*
 * Handles a client's stream compression request on the server. The method name in the request must
 * exactly match the name of a value in CompressMethodsAllowed. For zlib, it builds a joined stream
 * that decompresses reads and compresses writes over the base stream. It then confirms, swaps the
 * client stream and throws ResetStreamException. A setup error answers with a SetupFailed failure,
 * and an unlisted method answers with UnsupportedMethod; both return true.
 */
using System.IO;
using System.Linq;
using XMPPLib.messages;
using XMPPLib.common;
using System;

namespace XMPPLib.states
{
    class StateCompressServer : StateIdle
    {
        public enum CompressState
        {
            None,
            Compressed
        }

        public CompressState compressstate = CompressState.None;

        /// <summary>
        /// A new one-element array holds the enum's zero value until a caller replaces it.
        /// </summary>
        public StateCompressClient.CompressMethods[] CompressMethodsAllowed = new StateCompressClient.CompressMethods[1];

        StateCompressClient.CompressMethods currentmethod;

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            if (message is MessageCompress && compressstate != CompressState.Compressed)
            {
                // Matching compares enum names as strings, case-sensitively. For example, a
                // request for "zlib" matches only if CompressMethods.zlib is in the array.
                var match = CompressMethodsAllowed.Where(x => x.ToString() == (message as MessageCompress).Method);
                if (match.Any())
                {
                    // Parsing cannot miss here, because the string has just matched an enum name.
                    currentmethod = (StateCompressClient.CompressMethods)Enum.Parse(typeof(StateCompressClient.CompressMethods), (message as MessageCompress).Method);
                    try
                    {
                        Stream newstream;
                        if (currentmethod == StateCompressClient.CompressMethods.zlib)
                        {
                            // Both directions use sync flushing, so written data is pushed out on
                            // each flush instead of being held inside the compressor.
                            newstream = new StateCompressClient.StreamRWJoin(
                                new StateCompressClient.ZlibStreamFixed(client.stream.BaseStream, Ionic.Zlib.CompressionMode.Decompress, Ionic.Zlib.CompressionLevel.Default) { FlushMode = Ionic.Zlib.FlushType.Sync },
                                new Ionic.Zlib.ZlibStream(client.stream.BaseStream, Ionic.Zlib.CompressionMode.Compress) { FlushMode = Ionic.Zlib.FlushType.Sync });
                        }
                        else
                        {
                            throw new InvalidOperationException("Chosen compress method is not supported.");
                        }
                        // The confirmation is written before the stream is swapped, so it goes out
                        // uncompressed.
                        client.stream.Write(new MessageCompressed());
                        compressstate = CompressState.Compressed;
                        client.stream.ResetStream(newstream);
                    }
                    catch (Exception)
                    {
                        var errormessage = new MessageCompressFailure { ErrorSummary = MessageCompressFailure.CompressErrorSummarys.SetupFailed };
                        client.stream.Write(errormessage);
                        return true;
                    }
                    // This is reached only after the stream has been swapped successfully.
                    throw new ResetStreamException();
                }
                else
                {
                    var errormessage = new MessageCompressFailure { ErrorSummary = MessageCompressFailure.CompressErrorSummarys.UnsupportedMethod };
                    client.stream.Write(errormessage);
                    return true;
                }
            }
            return false;
        }
    }
}
