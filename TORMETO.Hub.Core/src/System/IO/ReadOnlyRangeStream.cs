/*
 * Wraps another stream so that reads stop after a fixed number of bytes from the position it had
 * at construction. The wrapper never seeks: each Read reads from the inner stream wherever it
 * currently is. Consuming one range leaves the inner stream at the start of the next, so a file
 * can be cut into parts by building one wrapper after another; a 25 MB file with 10 MB parts gives
 * 10, 10 and 5 MB. Disposing the wrapper leaves the inner stream open.
 */
namespace System.IO
{
    /// <summary>
    /// 元のストリームの現在位置から、指定した長さまでだけを読み取るストリームです（大きなファイルを分割して送るために使います）。
    /// 破棄しても元のストリームは破棄しません。
    /// </summary>
    public class ReadOnlyRangeStream : Stream
    {
        private readonly Stream m_Stream;
        private readonly long m_Length;
        private long m_Read;

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="stream">元のストリーム。現在位置から読み取ります。</param>
        /// <param name="length">読み取る最大の長さ（パートの大きさ）。</param>
        public ReadOnlyRangeStream(Stream stream, long length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));

            m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            // The limit is clamped to what remains in the inner stream. With Length 1000, Position
            // 900 and length 250, the range is 100 bytes, and a position at or past the end gives
            // 0. The inner stream must therefore support Length and Position.
            m_Length = Math.Min(length, Math.Max(0, stream.Length - stream.Position));
        }

        /// <summary>読み取れるかどうかを取得します。</summary>
        public override bool CanRead => true;

        /// <summary>シークできるかどうかを取得します（できません）。</summary>
        public override bool CanSeek => false;

        /// <summary>書き込めるかどうかを取得します（できません）。</summary>
        public override bool CanWrite => false;

        /// <summary>この範囲の長さ（元のストリームの残りのうちパートの大きさまで）を取得します。</summary>
        public override long Length => m_Length;

        /// <summary>この範囲の中で読み取った位置を取得します。</summary>
        public override long Position
        {
            // Counts bytes handed out so far; it is not the position of the inner stream.
            get => m_Read;
            set => throw new NotSupportedException();
        }

        /// <summary>範囲の残りまでを読み取ります。</summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once m_Read reaches m_Length, the requested count becomes 0 and Read returns 0,
            // which callers take as end of stream. A short read from the inner stream only
            // advances m_Read by what was actually read.
            var read = m_Stream.Read(buffer, offset, (int)Math.Min(count, m_Length - m_Read));
            m_Read += read;
            return read;
        }

        /// <summary>何もしません。</summary>
        public override void Flush()
        {
        }

        /// <summary>サポートしません。</summary>
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        /// <summary>サポートしません。</summary>
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>サポートしません。</summary>
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
