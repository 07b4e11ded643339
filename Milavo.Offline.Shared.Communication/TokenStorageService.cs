/*
 * Stores the account UID protected with ASP.NET Core data protection, base64-encoded, in a file
 * under local application data, and reads it back.
 */
using Microsoft.AspNetCore.DataProtection;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Milavo.Offline.Shared.Communication
{
	public class TokenStorageService : ITokenStorageService
	{
		private readonly IDataProtector _protector;
		private readonly string _tokenFilePath;

		public TokenStorageService(IDataProtectionProvider dataProtectionProvider)
		{
			_protector = dataProtectionProvider.CreateProtector("JWTTokenProtector");
			_tokenFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milavo Client", "token.dat");
			// The folder is created up front so the first save does not fail on a missing
			// directory.
			Directory.CreateDirectory(Path.GetDirectoryName(_tokenFilePath) ?? "");
		}

		public async void SaveTokenAsync(Guid accountUID)
		{
			var protectedToken = _protector.Protect(accountUID.ToByteArray());
			await File.WriteAllTextAsync(_tokenFilePath, Convert.ToBase64String(protectedToken));
		}

		public async Task<Guid?> GetTokenAsync()
		{
			if (!File.Exists(_tokenFilePath))
				return null;

			try
			{
				string protectedToken = await File.ReadAllTextAsync(_tokenFilePath);
				var encryptedTokenBytes = Convert.FromBase64String(protectedToken);
				var decryptedBytes = _protector.Unprotect(encryptedTokenBytes);
				
				// Any failure returns null: bad base64, data that cannot be unprotected under the
				// same purpose string, or a length other than 16 bytes.
				return new Guid(decryptedBytes);
			}
			catch
			{
				return null;
			}
		}
	}

}
