// Stand-in for Scaleform's Value and ASStream (no Flash player): a value keeps what it is set to (number, string,
// bool, text, members) and records the calls made on it; a call answers nothing (null).
using System.Collections;
using System.Collections.Generic;

namespace Scaleform
{
	public class Value
	{
		object data;
		readonly int movieID;

		public Dictionary<string, Value> Members { get; } = new Dictionary<string, Value>();
		public List<KeyValuePair<string, object[]>> Calls { get; } = new List<KeyValuePair<string, object[]>>();

		public Value() { }

		public Value(object value, int movieID)
		{
			data = value;
			this.movieID = movieID;
		}

		public int GetMovieId() { return movieID; }

		public void SetNumber(double number) { data = number; }
		public void SetString(string text) { data = text; }
		public void SetBool(bool value) { data = value; }
		public void SetMember(string name, Value value) { Members[name] = value; }

		public Value Invoke(string methodName, params object[] args)
		{
			Calls.Add(new KeyValuePair<string, object[]>(methodName, args));
			return null;
		}

		public void GetText(ref Value text) { text = new Value(data as string, movieID); }
		public void SetText(string text) { data = text; }

		public int GetArraySize() { return data is IList ? ((IList)data).Count : 0; }
		public Value GetElement(uint index) { return (Value)((IList)data)[(int)index]; }

		public static implicit operator string(Value value) { return value == null ? null : value.ToString(); }

		public override string ToString() { return data == null ? string.Empty : data.ToString(); }
	}

	public class ASStream
	{
		public object[] GetData() { return new object[0]; }
	}
}
