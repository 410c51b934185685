// Stand-in for Netcode for GameObjects' BufferSerializer (netcode stand-in): the one object a
// NetworkBehaviour's OnSynchronize is handed, wrapping the spawn message's writer on the server
// and its reader on the client.
namespace Unity.Netcode
{
    public interface IReaderWriter
    {
        bool IsWriter { get; }

        FastBufferReader GetFastBufferReader();

        FastBufferWriter GetFastBufferWriter();
    }

    internal struct BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader m_Reader;

        public BufferSerializerReader(FastBufferReader reader)
        {
            m_Reader = reader;
        }

        public bool IsWriter => false;

        public FastBufferReader GetFastBufferReader()
        {
            return m_Reader;
        }

        public FastBufferWriter GetFastBufferWriter()
        {
            throw new System.InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");
        }
    }

    internal struct BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter m_Writer;

        public BufferSerializerWriter(FastBufferWriter writer)
        {
            m_Writer = writer;
        }

        public bool IsWriter => true;

        public FastBufferReader GetFastBufferReader()
        {
            throw new System.InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        }

        public FastBufferWriter GetFastBufferWriter()
        {
            return m_Writer;
        }
    }

    /// <summary>
    /// Only IsWriter and the raw reader and writer getters exist here, unlike the library's
    /// BufferSerializer, which also offers IsReader and SerializeValue overloads, so OnSynchronize
    /// code built on this stub must branch on IsWriter and work with the buffers directly.
    /// </summary>
    public ref struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter m_Implementation;

        internal BufferSerializer(TReaderWriter implementation)
        {
            m_Implementation = implementation;
        }

        public bool IsWriter => m_Implementation.IsWriter;

        public FastBufferReader GetFastBufferReader()
        {
            return m_Implementation.GetFastBufferReader();
        }

        public FastBufferWriter GetFastBufferWriter()
        {
            return m_Implementation.GetFastBufferWriter();
        }
    }
}
