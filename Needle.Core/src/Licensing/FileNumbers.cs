using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Needle.Licensing;

/// <summary>
/// Numbers kept by account, in a small JSON file.
/// </summary>
public sealed class FileNumbers : IKeptNumbers
{
	string published;


	public FileNumbers(string path)
	{
		published = path;
	}


	/// <summary>
	/// Null when the account has no entry, or the file is missing or not valid JSON.
	/// </summary>
	public double? Get( string account )
	{
		return Read().TryGetValue(account, out double value) ? value : null;
	}


	public void Set( string account, double value )
	{
		// The whole file is read and written again, so other accounts' numbers are kept.
		Dictionary<string,double> values = Read();
		values[account] = value;
		// Creates the folder on the first write.
		_ = Directory.CreateDirectory(Path.GetDirectoryName(published)!);
		// Write, then take them in, so a file half written by a crash is never read.
		string temporary = published + ".tmp";
		File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(values, LicenceJson.Default.DictionaryStringDouble));
		File.Move(temporary, published, true);
	}


	/// <summary>
	/// A missing file or bad JSON reads as empty, so the next Set starts the file over. Other read
	/// errors still throw.
	/// </summary>
	Dictionary<string,double> Read()
	{
		try
		{
			return File.Exists(published)
				       ? JsonSerializer.Deserialize(
				                                     File.ReadAllBytes(published),
				                                     LicenceJson.Default.DictionaryStringDouble
				                                    )
				         ?? new Dictionary<string,double>()
				       : new Dictionary<string,double>();
		}
		catch ( JsonException )
		{
			return new Dictionary<string,double>();
		}
	}
}
