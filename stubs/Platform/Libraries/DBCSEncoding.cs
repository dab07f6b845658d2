// Stand-in for the DBCSCodePage library (double-byte code pages for Silverlight): hands on to
// .NET's code-page encodings.
using System.Text;

namespace DBCSCodePage
{
    public sealed class DBCSEncoding : Encoding
    {
        readonly Encoding _inner;

        DBCSEncoding(Encoding inner)
        {
            _inner = inner;
        }

        public static DBCSEncoding GetDBCSEncoding(string name)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return new DBCSEncoding(Encoding.GetEncoding(name));
        }

        public override string WebName { get { return _inner.WebName; } }

        public override int GetByteCount(char[] chars, int index, int count)
        {
            return _inner.GetByteCount(chars, index, count);
        }

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            return _inner.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
        }

        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return _inner.GetCharCount(bytes, index, count);
        }

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            return _inner.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
        }

        public override int GetMaxByteCount(int charCount)
        {
            return _inner.GetMaxByteCount(charCount);
        }

        public override int GetMaxCharCount(int byteCount)
        {
            return _inner.GetMaxCharCount(byteCount);
        }
    }
}
