// Stand-in for the engine (UnityEngine): TextAsset, a data file's text.
namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly string m_Text;

		internal TextAsset(string name, string text)
		{
			this.name = name;
			m_Text = text;
		}

		public string text { get { return m_Text; } }
		public override string ToString() { return m_Text; }
	}
}
