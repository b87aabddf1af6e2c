/*
 * Sends licence requests as JSON POSTs to "api/<action>" under a base address, through a shared
 * HttpClient, and hands back the raw status code and reply bytes. Each Ask method builds its body,
 * either a flat string map through Body or a TrialAsk record for trials, and every one goes
 * through Post. A request that fails or runs past 15 seconds comes back as status 0 with an empty
 * body instead of throwing.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Needle.Licensing;

public sealed class HelperServer : ILicenceServer
{
	public static readonly Uri Default = new("https://licence.example");

	public const string Platform = "win";

	private Uri server;
	private HttpClient http;


	public HelperServer(Uri server, HttpClient http)
	{
		this.server = server;
		this.http = http;
	}


	public Task<(int Status, byte[] Body)> AskAsync( string action, string code, string device )
	{
		return Post(action, Body(("code",code),("device",device)));
	}


	public Task<(int Status, byte[] Body)> AskTrialAsync( string device, double? start )
	{
		return Post("trial", System.Text.Json.JsonSerializer.Serialize(
		                                                               new TrialAsk(device, start, Platform),
		                                                               LicenceJson.Default.TrialAsk
		                                                              ));
	}


	public Task<(int Status, byte[] Body)> AskCheckAsync( string code, string device, string nonce )
	{
		return Post("check", Body(("code",code),("device",device),("nonce",nonce)));
	}


	public Task<(int Status, byte[] Body)> AskMoveAsync( string code, string from, string to )
	{
		return Post("move", Body(("code",code),("from",from),("to",to)));
	}


	static string Body( params ReadOnlySpan<(string key, string value)> fields )
	{
		System.Collections.Generic.Dictionary<string, string> values = new();
		// A repeated key keeps its last value.
		foreach ( (string key, string value) in fields ) values[key] = value;
		// Set after the caller's fields, so a caller's own "platform" entry is replaced.
		values["platform"] = Platform;
		return System.Text.Json.JsonSerializer.Serialize(values, LicenceJson.Default.DictionaryStringString);
	}


	async Task<(int Status, byte[] Body)> Post( string action, string body )
	{
		// Past this, say nothing, rather than holding up the app.
		using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));
		try
		{
			using HttpResponseMessage response = await http.PostAsync(
			                                                          new Uri(server, "api/" + action),
			                                                          new StringContent(
			                                                                            body,
			                                                                            System.Text.Encoding.UTF8,
			                                                                            "application/json"
			                                                                           ),
			                                                          cts.Token
			                                                         );
			int status = (int)response.StatusCode;
			// The same token covers reading the reply, so the 15 seconds span both sending and
			// reading.
			byte[] reply = await response.Content.ReadAsByteArrayAsync(cts.Token);
			return (status, reply);
		}
		catch ( Exception exception ) when ( exception is HttpRequestException or TaskCanceledException )
		{
			// Zero is no real HTTP status, so it marks that no reply came.
			return (0, []);
		}
	}
}
