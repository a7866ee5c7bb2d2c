// Stand-in for Unity (UnityEngine.TextAsset): the text of a Resources file (.txt, .json, .bytes...).
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        string m_Text;
        byte[] m_Bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Text = text ?? ""; }
        internal TextAsset(string text, byte[] bytes) { m_Text = text ?? ""; m_Bytes = bytes; }

        public string text => m_Text;
        public byte[] bytes => m_Bytes ??= Encoding.UTF8.GetBytes(m_Text);
        public override string ToString() => text;
    }
}
