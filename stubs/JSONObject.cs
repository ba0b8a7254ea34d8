// Replacement for the JSONObject asset: the members the game calls. Parsing and printing are
// handed on to Newtonsoft.Json. Objects keep their keys in order; a missing key gives null.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class JSONObject
{
	public enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }

	public Type type = Type.NULL;
	public List<JSONObject> list = new List<JSONObject>();
	public List<string> keys = new List<string>();
	public string str;
	public float n;
	public long i;
	public bool b;
	bool isInteger;

	public JSONObject() { }

	public JSONObject(Type t)
	{
		type = t;
	}

	// maxDepth, storeExcessLevels and strict are the asset's options; a text that does not parse
	// gives a NULL object.
	public JSONObject(string text, int maxDepth = -2, bool storeExcessLevels = false, bool strict = false)
	{
		try {
			Load(JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }));
		} catch (JsonException) {
			type = Type.NULL;
		}
	}

	JSONObject(JToken token)
	{
		Load(token);
	}

	void Load(JToken token)
	{
		switch (token == null ? JTokenType.Null : token.Type) {
			case JTokenType.Object:
				type = Type.OBJECT;
				foreach (JProperty p in ((JObject)token).Properties()) {
					keys.Add(p.Name);
					list.Add(new JSONObject(p.Value));
				}
				break;
			case JTokenType.Array:
				type = Type.ARRAY;
				list.AddRange(token.Select(t => new JSONObject(t)));
				break;
			case JTokenType.Integer:
				SetNumber((long)token, true);
				break;
			case JTokenType.Float:
				SetNumber((double)token, false);
				break;
			case JTokenType.Boolean:
				type = Type.BOOL;
				b = (bool)token;
				break;
			case JTokenType.Null:
				type = Type.NULL;
				break;
			default:
				type = Type.STRING;
				str = (string)token;
				break;
		}
	}

	void SetNumber(double value, bool integer)
	{
		type = Type.NUMBER;
		n = (float)value;
		i = (long)value;
		isInteger = integer;
	}

	public bool IsArray { get { return type == Type.ARRAY; } }
	public int Count { get { return list.Count; } }

	public JSONObject this[int index] { get { return list[index]; } }

	public JSONObject this[string key] {
		get {
			int index = keys.IndexOf(key);
			return type == Type.OBJECT && index >= 0 ? list[index] : null;
		}
	}

	public bool HasField(string key) { return type == Type.OBJECT && keys.Contains(key); }

	public void Add(JSONObject value)
	{
		if (type != Type.ARRAY) {
			type = Type.ARRAY;
			keys.Clear();
		}
		list.Add(value);
	}

	public void Add(string value) { Add(new JSONObject { type = Type.STRING, str = value }); }

	public void AddField(string name, JSONObject value)
	{
		if (type != Type.OBJECT) {
			type = Type.OBJECT;
			list.Clear();
		}
		keys.Add(name);
		list.Add(value ?? new JSONObject());
	}

	public void AddField(string name, string value) { AddField(name, new JSONObject { type = Type.STRING, str = value }); }
	public void AddField(string name, bool value) { AddField(name, new JSONObject { type = Type.BOOL, b = value }); }
	public void AddField(string name, int value) { AddField(name, (long)value); }

	public void AddField(string name, long value)
	{
		JSONObject number = new JSONObject();
		number.SetNumber(value, true);
		AddField(name, number);
	}

	public void AddField(string name, float value)
	{
		JSONObject number = new JSONObject();
		number.SetNumber(value, false);
		AddField(name, number);
	}

	JToken ToToken()
	{
		switch (type) {
			case Type.OBJECT:
				JObject o = new JObject();
				for (int k = 0; k < keys.Count; k++)
					o[keys[k]] = list[k].ToToken();
				return o;
			case Type.ARRAY:
				return new JArray(list.Select(v => v.ToToken()));
			case Type.STRING:
				return new JValue(str);
			case Type.NUMBER:
				return isInteger ? new JValue(i) : new JValue(n);
			case Type.BOOL:
				return new JValue(b);
			default:
				return JValue.CreateNull();
		}
	}

	// Compact JSON that parses back to the same tree.
	public string Print() { return ToToken().ToString(Formatting.None); }

	public override string ToString() { return Print(); }
}
