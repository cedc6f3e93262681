// Ascii85 encoding (UserStatus.GetMD5), done by the SimpleBase package.
public class Ascii85
{
	public bool EnforceMarks = true;

	public string Encode(byte[] ba)
	{
		string s = SimpleBase.Base85.Ascii85.Encode(ba);
		return EnforceMarks ? "<~" + s + "~>" : s;
	}
}
