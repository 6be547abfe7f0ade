// Stands in for the cloud server's storage: accounts and tokens, plants and their handovers, device configurations, all in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LantaTix.Server
{
	public class ApiError : Exception
	{
		public ApiError(string code) : base(code)
		{
		}
	}

	public record Credentials(string Username, string Password, string Email, string Firstname, string Lastname, string GcmToken);
	public record PlantVersion(string Handle, int Version);
	public record PlantUpdate(string Handle, int Version, string Name, string Data, string Status, bool? ShowInHome, bool? IsOwner);
	public record Handover(string PlantHandle, bool HasPin, string PinSalt, string PinHash, string RecipientEmail, string RecipientGivenName, string RecipientLastName);

	public class Store
	{
		class Account
		{
			public int Id;
			public string Username, Email, FirstName, LastName, SharingCode;
			public byte[] PasswordSalt, PasswordHash;
			public DateTime LastUpdate;
			public readonly HashSet<string> PushTokens = new HashSet<string>();
			public string FullName => string.IsNullOrWhiteSpace($"{FirstName}{LastName}") ? Username : $"{FirstName} {LastName}".Trim();
		}

		class Plant
		{
			public string Handle, Name, Status;
			public int Version;
			public JsonNode Data;
			public DateTime LastSave;
			public readonly Dictionary<int, Member> Members = new Dictionary<int, Member>();
			public bool HasOwner => Members.Values.Any(x => x.Role == "OWNER");
		}

		class Member
		{
			public string Role;
			public bool ShowInHome;
		}

		class Share
		{
			public string Handle, PlantHandle, RecipientEmail, RecipientGivenName, RecipientLastName, PinSalt, PinHash, Status;
			public bool HasPin;
			public DateTime? SharedOn, AcceptedOn, RejectedOn;
		}

		class Configuration
		{
			public int Id, UserId, RecipientId;
			public int? OriginId, OriginUserId;
			public string Tag, Name;
			public byte[] Data;
			public bool SenderDeleted, RecipientDeleted;
		}

		const string SharingCodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
		readonly object gate = new object();
		readonly List<Account> accounts = new List<Account>();
		readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
		readonly Dictionary<string, Plant> plants = new Dictionary<string, Plant>();
		readonly List<Share> shares = new List<Share>();
		readonly Dictionary<(int, int), Configuration> configurations = new Dictionary<(int, int), Configuration>();
		readonly Dictionary<(int, int), Configuration> sharedConfigurations = new Dictionary<(int, int), Configuration>();

		// accounts

		public object Register(Credentials c)
		{
			if (string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrEmpty(c.Password))
				throw new ApiError("INVALID-DATA");
			lock (gate) {
				if (FindAccount(c.Username) != null || FindAccount(c.Email) != null)
					throw new ApiError("USER-ALREADY-EXISTS");
				var account = CreateAccount(c.Username, c.Email ?? c.Username, c.Firstname, c.Lastname);
				account.PasswordSalt = RandomNumberGenerator.GetBytes(16);
				account.PasswordHash = Hash(c.Password, account.PasswordSalt);
				return SignIn(account, c.GcmToken);
			}
		}

		public object PasswordSignIn(Credentials c)
		{
			lock (gate) {
				var account = FindAccount(c.Username);
				if (account?.PasswordHash == null || c.Password == null ||
					!CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(c.Password, account.PasswordSalt)))
					throw new ApiError("UNAUTHORIZED");
				return SignIn(account, c.GcmToken);
			}
		}

		public object ExternalSignIn(string email, string gcmToken)
		{
			lock (gate) {
				return SignIn(FindAccount(email) ?? CreateAccount(email, email, null, null), gcmToken);
			}
		}

		public object SendPasswordMail(string usernameOrEmail)
		{
			lock (gate) {
				var account = FindAccount(usernameOrEmail) ?? throw new ApiError("USER-NOT-FOUND");
				Console.WriteLine($"MAIL: to {account.Email}: a link to set a new password for {account.Username}");
				return null;
			}
		}

		public object RegisterPushToken(string userToken, string pushToken)
		{
			if (userToken == null)
				throw new ApiError("USER-IS-ANONYMOUS");
			if (string.IsNullOrEmpty(pushToken))
				throw new ApiError("INVALID-DATA");
			lock (gate) {
				var account = Authenticate(userToken);
				account.PushTokens.Add(pushToken);
				return UserView(account, userToken);
			}
		}

		Account FindAccount(string usernameOrEmail)
		{
			return usernameOrEmail == null ? null : accounts.FirstOrDefault(x =>
				string.Equals(x.Username, usernameOrEmail, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(x.Email, usernameOrEmail, StringComparison.OrdinalIgnoreCase));
		}

		Account FindByCode(string code)
		{
			return accounts.FirstOrDefault(x => string.Equals(x.SharingCode, code, StringComparison.OrdinalIgnoreCase));
		}

		Account CreateAccount(string username, string email, string firstName, string lastName)
		{
			string code;
			do {
				code = RandomNumberGenerator.GetString(SharingCodeLetters, 8);
			} while (FindByCode(code) != null);
			var account = new Account {
				Id = accounts.Count + 1,
				Username = username.Trim(),
				Email = email.Trim(),
				FirstName = firstName,
				LastName = lastName,
				SharingCode = code,
				LastUpdate = DateTime.UtcNow,
			};
			accounts.Add(account);
			return account;
		}

		object SignIn(Account account, string gcmToken)
		{
			var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
			tokens[token] = account;
			if (!string.IsNullOrEmpty(gcmToken))
				account.PushTokens.Add(gcmToken);
			return UserView(account, token);
		}

		static byte[] Hash(string password, byte[] salt)
		{
			return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100000, HashAlgorithmName.SHA256, 32);
		}

		static object UserView(Account a, string token)
		{
			return new {
				id = a.Id, username = a.Username, email = a.Email, sharingCode = a.SharingCode, mobileToken = token,
				firstName = a.FirstName, lastName = a.LastName, lastUpdate = a.LastUpdate,
			};
		}

		Account Authenticate(string token)
		{
			return token != null && tokens.TryGetValue(token, out var account) ? account : throw new ApiError("UNAUTHORIZED");
		}

		// plants

		public object CheckPlants(string token, PlantVersion[] known)
		{
			lock (gate) {
				var account = Authenticate(token);
				var versions = (known ?? new PlantVersion[0]).Where(x => x.Handle != null).GroupBy(x => x.Handle).ToDictionary(x => x.Key, x => x.Max(y => y.Version));
				return new {
					plants = plants.Values.Where(x => x.Members.ContainsKey(account.Id) &&
						(versions.TryGetValue(x.Handle, out var version) ? version < x.Version : x.Status != "DELETED"))
						.Select(x => PlantView(x, account.Id)).ToArray(),
				};
			}
		}

		public object UpdatePlant(string token, PlantUpdate update)
		{
			if (update.Handle == null)
				throw new ApiError("INVALID-DATA");
			JsonNode data;
			try {
				data = update.Data == null ? null : JsonNode.Parse(update.Data);
			} catch (System.Text.Json.JsonException) {
				throw new ApiError("INVALID-DATA");
			}
			lock (gate) {
				var account = Authenticate(token);
				if (!plants.TryGetValue(update.Handle, out var plant)) {
					plant = new Plant { Handle = update.Handle, Status = "ACTIVE", Version = Math.Max(update.Version, 0) };
					plant.Members[account.Id] = new Member { Role = "TECH" };
					plants[plant.Handle] = plant;
				}
				var member = plant.Members.GetValueOrDefault(account.Id) ?? throw new ApiError("FORBIDDEN");
				// a client behind the stored version gets the stored plant back and takes it over
				if (update.Version < plant.Version)
					return new { plant = PlantView(plant, account.Id) };
				if (update.IsOwner == true && member.Role != "OWNER") {
					if (plant.HasOwner)
						throw new ApiError("PLANT-HAS-OWNER");
					member.Role = "OWNER";
				}
				if (update.IsOwner == false && member.Role == "OWNER")
					member.Role = "TECH";
				member.ShowInHome = update.ShowInHome ?? member.ShowInHome;
				plant.Name = update.Name ?? plant.Name;
				plant.Status = update.Status ?? plant.Status;
				plant.Data = data ?? plant.Data;
				Changed(plant);
				return new { plant = PlantView(plant, account.Id) };
			}
		}

		public object HandOver(string token, Handover handover)
		{
			if (handover.PlantHandle == null || string.IsNullOrWhiteSpace(handover.RecipientEmail) || handover.PinHash == null)
				throw new ApiError("INVALID-DATA");
			lock (gate) {
				var plant = MemberPlant(Authenticate(token), handover.PlantHandle);
				if (plant.HasOwner)
					throw new ApiError("PLANT-HAS-OWNER");
				foreach (var earlier in shares.Where(x => x.PlantHandle == plant.Handle && x.Status == "PENDING"))
					earlier.Status = "DISABLED";
				var share = new Share {
					Handle = Guid.NewGuid().ToString(),
					PlantHandle = plant.Handle,
					RecipientEmail = handover.RecipientEmail.Trim(),
					RecipientGivenName = handover.RecipientGivenName,
					RecipientLastName = handover.RecipientLastName,
					HasPin = handover.HasPin,
					PinSalt = handover.PinSalt,
					PinHash = handover.PinHash,
					SharedOn = DateTime.UtcNow,
					Status = "PENDING",
				};
				shares.Add(share);
				Console.WriteLine($"MAIL: to {share.RecipientEmail}: plant \"{plant.Name}\" handed over to you (handover {share.Handle})");
				return new { plantShared = ShareView(share, false) };
			}
		}

		public object PlantShares(string token, string plantHandle)
		{
			lock (gate) {
				var plant = MemberPlant(Authenticate(token), plantHandle);
				return new { plantsShared = shares.Where(x => x.PlantHandle == plant.Handle).Select(x => ShareView(x, false)).ToArray() };
			}
		}

		// the recipient's side of a handover: its own app lists them, decrypts the payload with the PIN and accepts or rejects

		public object HandoversToMe(string token)
		{
			lock (gate) {
				var account = Authenticate(token);
				return new { plantsShared = shares.Where(x => x.Status == "PENDING" && IsRecipient(account, x)).Select(x => ShareView(x, true)).ToArray() };
			}
		}

		public object Answer(string token, string shareHandle, bool accept)
		{
			lock (gate) {
				var account = Authenticate(token);
				var share = shares.FirstOrDefault(x => x.Handle == shareHandle && x.Status == "PENDING" && IsRecipient(account, x))
					?? throw new ApiError("HANDOVER-NOT-FOUND");
				var plant = plants[share.PlantHandle];
				if (accept) {
					if (plant.HasOwner)
						throw new ApiError("PLANT-HAS-OWNER");
					plant.Members[account.Id] = new Member { Role = "OWNER", ShowInHome = true };
					share.AcceptedOn = DateTime.UtcNow;
					share.Status = "ACCEPTED";
					Changed(plant);
				} else {
					share.RejectedOn = DateTime.UtcNow;
					share.Status = "REJECTED";
				}
				return new { plantShared = ShareView(share, false) };
			}
		}

		Plant MemberPlant(Account account, string handle)
		{
			return handle != null && plants.TryGetValue(handle, out var plant) && plant.Members.ContainsKey(account.Id) ? plant : throw new ApiError("FORBIDDEN");
		}

		static bool IsRecipient(Account account, Share share)
		{
			return string.Equals(share.RecipientEmail, account.Email, StringComparison.OrdinalIgnoreCase);
		}

		static void Changed(Plant plant)
		{
			plant.Version++;
			plant.LastSave = DateTime.UtcNow;
		}

		static object PlantView(Plant p, int userId)
		{
			var m = p.Members[userId];
			return new {
				handle = p.Handle, version = p.Version, name = p.Name, data = p.Data, status = p.Status, showInHome = m.ShowInHome,
				role = m.Role, accessPolicy = "forever", hasOwner = p.HasOwner, lastSave = p.LastSave,
			};
		}

		object ShareView(Share s, bool withPayload)
		{
			return new {
				plantHandle = s.PlantHandle, plantName = plants[s.PlantHandle].Name, handle = s.Handle,
				recipientEmail = s.RecipientEmail, recipientGivenName = s.RecipientGivenName, recipientLastName = s.RecipientLastName,
				hasPin = s.HasPin, sharedOn = s.SharedOn, acceptedOn = s.AcceptedOn, rejectedOn = s.RejectedOn, status = s.Status,
				pinSalt = withPayload ? s.PinSalt : null, pinHash = withPayload ? s.PinHash : null,
			};
		}

		// device configurations: the app posts form fields named device.Id, device.Tag, ...

		public object Configurations(string token)
		{
			lock (gate) {
				var account = Authenticate(token);
				return new {
					device_configurations = configurations.Values.Where(x => x.UserId == account.Id)
						.Select(x => new { x.Id, x.UserId, x.Tag, x.Name, x.Data, x.OriginId, x.OriginUserId }).ToArray(),
				};
			}
		}

		public object SaveConfiguration(string token, IFormCollection form)
		{
			lock (gate) {
				var account = Authenticate(token);
				var key = (account.Id, Number(form, "device.Id"));
				if (Flag(form, "device.IsDeleted")) {
					configurations.Remove(key);
				} else {
					configurations[key] = new Configuration {
						Id = key.Item2, UserId = account.Id, Tag = form["device.Tag"], Name = form["device.Name"], Data = Bytes(form),
						OriginId = Optional(form, "device.OriginId"), OriginUserId = Optional(form, "device.OriginUserId"),
					};
				}
				return new { Result = "OK" };
			}
		}

		public object SharedConfigurations(string token)
		{
			lock (gate) {
				var account = Authenticate(token);
				return new {
					device_configurations_shared = sharedConfigurations.Values
						.Where(x => (x.UserId == account.Id && !x.SenderDeleted) || (x.RecipientId == account.Id && !x.RecipientDeleted))
						.Select(SharedView).ToArray(),
				};
			}
		}

		public object ShareConfiguration(string token, IFormCollection form)
		{
			lock (gate) {
				var account = Authenticate(token);
				var recipient = FindByCode(form["code"]) ?? throw new ApiError("SHARING-CODE-NOT-FOUND");
				var shared = new Configuration {
					Id = Number(form, "device.Id"), UserId = account.Id, RecipientId = recipient.Id,
					Tag = form["device.Tag"], Name = form["device.Name"], Data = Bytes(form),
				};
				sharedConfigurations[(shared.UserId, shared.Id)] = shared;
				return new { Result = "OK", device_configuration_shared = SharedView(shared) };
			}
		}

		public object DeleteSharedConfiguration(string token, IFormCollection form)
		{
			lock (gate) {
				var account = Authenticate(token);
				var key = (Number(form, "device.UserId"), Number(form, "device.Id"));
				if (!sharedConfigurations.TryGetValue(key, out var shared) || (shared.UserId != account.Id && shared.RecipientId != account.Id))
					throw new ApiError("NOT-FOUND");
				shared.SenderDeleted |= shared.UserId == account.Id && Flag(form, "device.IsUserDeleted");
				shared.RecipientDeleted |= shared.RecipientId == account.Id && Flag(form, "device.IsRecipientDeleted");
				if (shared.SenderDeleted && shared.RecipientDeleted)
					sharedConfigurations.Remove(key);
				return new { Result = "OK" };
			}
		}

		object SharedView(Configuration c)
		{
			var by = accounts[c.UserId - 1];
			var to = accounts[c.RecipientId - 1];
			return new {
				c.Id, c.UserId, c.RecipientId, c.Tag, c.Name, c.Data,
				SharedByCode = by.SharingCode, SharedByUsername = by.Username, SharedByFullname = by.FullName,
				SharedToCode = to.SharingCode, SharedToUsername = to.Username, SharedToFullname = to.FullName,
			};
		}

		static int Number(IFormCollection form, string name)
		{
			return int.TryParse(form[name], out var value) ? value : throw new ApiError("INVALID-DATA");
		}

		static int? Optional(IFormCollection form, string name)
		{
			return form.ContainsKey(name) ? Number(form, name) : null;
		}

		static bool Flag(IFormCollection form, string name)
		{
			return bool.TryParse(form[name], out var value) && value;
		}

		static byte[] Bytes(IFormCollection form)
		{
			try {
				return Convert.FromBase64String(form["device.Data"].ToString());
			} catch (FormatException) {
				throw new ApiError("INVALID-DATA");
			}
		}
	}
}
