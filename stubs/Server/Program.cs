// Stands in for the app's cloud server: the routes LanviVex and Platform.SendApiRequest call, over one in-memory Store.
// Google and Facebook sign-in: the stand-in sign-in's token is "google:<email>" or "facebook:<email>"; the account with
// that email is signed in, and created on first use.
using System.Text.Json;

namespace LantaTix.Server
{
	public record PasswordMail(string EmailOrUsername);
	public record ExternalSignIn(string GoogleToken, string FacebookToken, string GcmToken);
	public record PushRegistration(string NotificationToken, string UserToken);
	public record PlantsCheck(PlantVersion[] Plants);

	public static class Program
	{
		static readonly JsonSerializerOptions PlainJson = new JsonSerializerOptions();

		public static void Main(string[] args)
		{
			Create(args).Run();
		}

		// tests start it in-process: Create(new[] { "--urls", "http://127.0.0.1:0" }), StartAsync, then read Urls
		public static WebApplication Create(string[] args)
		{
			var builder = WebApplication.CreateBuilder(args);
			builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
			var app = builder.Build();
			var store = new Store();

			app.MapPost("/_api/v1/auth/mobile/register", (Credentials c) => Reply(() => store.Register(c)));
			app.MapPost("/_api/v1/auth/mobile/signin", (Credentials c) => Reply(() => store.PasswordSignIn(c)));
			app.MapPost("/_api/v1/auth/password/send-update-email", (PasswordMail m) => Reply(() => store.SendPasswordMail(m.EmailOrUsername)));
			app.MapPost("/_api/v1/auth/google", (ExternalSignIn s) => Reply(() => store.ExternalSignIn(Email(s.GoogleToken, "google:"), s.GcmToken)));
			app.MapPost("/_api/v1/auth/facebook", (ExternalSignIn s) => Reply(() => store.ExternalSignIn(Email(s.FacebookToken, "facebook:"), s.GcmToken)));
			app.MapPost("/_api/v1/notifications/register/gcm", (PushRegistration p) => Reply(() => store.RegisterPushToken(p.UserToken, p.NotificationToken)));

			app.MapGet("/_api/v1.2/firmware", (HttpRequest request, string m) => Reply(() => Firmware.TryNewest(m, out var newest) ? new {
				versionName = newest.ToString(),
				versionNumber = newest,
				downloadUrl = $"{request.Scheme}://{request.Host}/_api/v1.2/firmware/image?m={Uri.EscapeDataString(m)}&v={newest}",
			} : throw new ApiError("FIRMWARE-NOT-FOUND")));
			app.MapGet("/_api/v1.2/firmware/image", (string m, int v) =>
				Firmware.TryNewest(m, out var newest) && newest == v ? Results.Bytes(Firmware.Image(m, v), "application/octet-stream") : Results.NotFound());

			app.MapPost("/_api/v1.2/plants/check", (PlantsCheck c, string token = null) => Reply(() => store.CheckPlants(token, c.Plants)));
			app.MapPost("/_api/v1.2/plants/update", (PlantUpdate u, string token = null) => Reply(() => store.UpdatePlant(token, u)));
			app.MapGet("/_api/v1.2/plants/{handle}/shared-by-sender", (string handle, string token = null) => Reply(() => store.PlantShares(token, handle)));
			app.MapPost("/_api/v1.2/plants/handovers", (Handover h, string token = null) => Reply(() => store.HandOver(token, h)));
			// the recipient's app (not this one) lists its handovers and accepts or rejects them
			app.MapGet("/_api/v1.2/plants/handovers", (string token = null) => Reply(() => store.HandoversToMe(token)));
			app.MapPost("/_api/v1.2/plants/handovers/{handle}/accept", (string handle, string token = null) => Reply(() => store.Answer(token, handle, true)));
			app.MapPost("/_api/v1.2/plants/handovers/{handle}/reject", (string handle, string token = null) => Reply(() => store.Answer(token, handle, false)));

			app.MapGet("/device-configurations", (string token = null) => Plain(() => store.Configurations(token)));
			app.MapPost("/device-configurations", async (HttpRequest request) => {
				var form = await request.ReadFormAsync();
				return Plain(() => store.SaveConfiguration(form["token"], form));
			});
			app.MapGet("/device-configurations-shared", (string token = null) => Plain(() => store.SharedConfigurations(token)));
			app.MapPost("/device-configurations-shared", async (HttpRequest request) => {
				var form = await request.ReadFormAsync();
				return Plain(() => form.ContainsKey("code") ? store.ShareConfiguration(form["token"], form) : store.DeleteSharedConfiguration(form["token"], form));
			});
			return app;
		}

		// the app's Flurl calls read {result, resultCode, data} and take any other status for a network error
		static IResult Reply(Func<object> work)
		{
			try {
				return Results.Json(new { result = "OK", data = work() });
			} catch (ApiError e) {
				return Results.Json(new { result = "ERROR", resultCode = e.Message });
			}
		}

		// SendApiRequest's callers read the named lists from a reply under 300, and give up on any other
		static IResult Plain(Func<object> work)
		{
			try {
				return Results.Json(work(), PlainJson);
			} catch (ApiError e) {
				var status = e.Message == "UNAUTHORIZED" ? 401 : e.Message.EndsWith("NOT-FOUND") ? 404 : 400;
				return Results.Json(new { Result = "ERROR", ResultCode = e.Message }, PlainJson, statusCode: status);
			}
		}

		static string Email(string token, string prefix)
		{
			return token != null && token.StartsWith(prefix) && token.IndexOf('@') > prefix.Length ? token.Substring(prefix.Length) : throw new ApiError("UNAUTHORIZED");
		}
	}
}
