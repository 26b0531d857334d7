// Stand-in for QiHe.Yaml's TextInput (the text handed to the YAML parser).
namespace QiHe.Yaml.Grammar
{
	public class TextInput
	{
		internal readonly string Text;

		public TextInput(string text)
		{
			Text = text;
		}
	}
}
