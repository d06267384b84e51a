using SolviDor.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;


namespace RenvoDex.Cards
{
	/// <summary>
	/// Helper for PKCS#11 initialization
	/// </summary>
	public class P11Helper
	{
		/// <summary>
		/// Shared by all instances. Both the library loader and the attribute builders below use
		/// it.
		/// </summary>
		private static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
		private string Pkcs11LibraryPath { get; set; }
		private ILibraryInfo? LibraryInfo { get; set; }
		private IPkcs11Library? Pkcs11 { get; set; }

		/// <summary>
		/// Type of requested certificate
		/// </summary>
		public enum CERT_TYPE { ENC, SIG };

		/// <summary>
		/// Runs once per process, before the first use of P11Helper. A resolver can be set only
		/// once per assembly; a second SetDllImportResolver call for it throws. Returning
		/// IntPtr.Zero for any other name falls back to the default native probing.
		/// </summary>
		static P11Helper()
		{
			// Pkcs11Interop loads "libdl", which Linux has as libdl.so.2
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, path) =>
					name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
			}
		}

		/// <summary>
		/// Constructs P11Helper and loads PKCS#11 library
		/// </summary>
		public P11Helper()
		{
			// The path must be set first, because InitP11 loads from it.
			Pkcs11LibraryPath = getP11Path();
			InitP11();
		}

		/// <summary>
		/// Also used by refresh(). The previous library is disposed before the reload. Load errors
		/// are logged and not rethrown, so construction succeeds even when no library could be
		/// loaded.
		/// </summary>
		void InitP11()
		{
			if (Pkcs11 != null)
			{
				Pkcs11.Dispose();
			}

			try
			{
				// Load PKCS#11 library
				Pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, Pkcs11LibraryPath, AppType.MultiThreaded);

				if (Pkcs11 != null)
				{
					MetaLogging.Instance().LogDebug("Loaded P11 library");
				}
				else
				{
					MetaLogging.Instance().LogError("Failed to load P11 library");
				}


			}
			catch (Exception ex)
			{
				MetaLogging.Instance().LogError("Exception loading P11 library", ex);
			}
		}

		/// <summary>
		/// Free resources associated with P11Helper object
		/// </summary>
		~P11Helper()
		{
			// There is no IDisposable, so the native library is released only when the garbage
			// collector finalizes this object.
			if (Pkcs11 != null)
			{
				Pkcs11.Dispose();
			}
		}

        /// <summary>
        /// Gets the path to the P11 smart card library dll
        /// </summary>
        /// <returns></returns>
        public static string getP11Path()
		{
			// Fallback for platforms other than Windows and Linux. The path is relative to the
			// current working directory.
			string p11path = Path.Combine(".", "asignp11.dll");

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				p11path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "asignp11.dll");
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				p11path = Path.Combine("/usr/lib", "libASignP11.so");
			}
			MetaLogging.Instance().LogDebug($"P11 lib: {p11path}");
			return p11path;
		}

		/// <summary>
		/// Refreshes the P11Helper object by reloading the PKCS#11 library
		/// </summary>
		public void refresh()
		{
			MetaLogging.Instance().LogDebug("Refresh P11 library");
			InitP11();
		}



		/// <summary>
		/// Loads the list of slots of the PKCS#11 library
		/// </summary>
		/// Only populated slots will be returned
		/// <returns>The list of slots</returns>
		public List<ISlot> LoadSlotList(bool onlyWithToken = true)
		{
			// The default true returns only slots with a token inserted. This is the inverse of
			// the flag on the private GetSlotList.
			SlotsType slotType = onlyWithToken ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent;
			return Pkcs11.GetSlotList(slotType);
		}

		/// <summary>
		/// Check if card with serialNumber is in PCSC, thus available
		/// </summary>
		/// <param name="serialNumber"></param>
		/// <returns>true if card is present</returns>
		public bool CheckCard(string serialNumber)
		{
			return CheckCard(Pkcs11, serialNumber);
		}

		/// <summary>
		/// Get certificate from card with SerialNumer
		/// </summary>
		/// <param name="serialNumber"></param>
		/// <param name="certType">Type of the requested certificate (SIG is the qualified certificate)</param>
		/// <param name="certDataB64">returns the certificate data in PEM format, Base64 encoded</param>
		/// <returns>true if getCertificate was successfull</returns>
		public bool GetCertificate(String serialNumber, P11Helper.CERT_TYPE certType, out String certDataB64)
		{
			ISlot slot = GetTokenWithSerialNumber(Pkcs11, serialNumber, certType);
			return GetCertificateForSlot(slot, certType, out certDataB64);
		}

		/// <summary>
		/// Extracts the certificate as Base64 encoded string from PKCS#11
		/// </summary>
		/// <param name="slot">The slot to get the certificate</param>
		/// <param name="certType">Type of the certificate, SIG for the signing certificate</param>
		/// <param name="certDataB64">Base64 encoded string of the certificate</param>
		/// <returns></returns>
		public bool GetCertificateForSlot(ISlot slot, P11Helper.CERT_TYPE certType, out String certDataB64)
		{
			certDataB64 = null;
			if (slot == null)
			{
				return false;
			}

			try
			{
				// A read-only session is enough, because attributes are only read here.
				using (ISession session = slot.OpenSession(SessionType.ReadOnly))
				{


					var searchAttributes = new List<IObjectAttribute>()
					{
						Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
						Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)
					};
					List<IObjectHandle> foundObjects = session.FindAllObjects(searchAttributes);
					/* For Sweden connect, labels are one of:
					 * ref SIG keypair and its certificate
					 * C.CH.SIG certificate
					 * C.CH.EKEY certificate */

					List<CKA> attributes = new List<CKA>()
					{
						 CKA.CKA_LABEL, CKA.CKA_VALUE
					};

					foreach (IObjectHandle obj in foundObjects)
					{
						// Results come back in the order requested: index 0 is CKA_LABEL and index
						// 1 is CKA_VALUE.
						List<IObjectAttribute> nameAttribute = session.GetAttributeValue(obj, attributes);
						var name = nameAttribute[0].GetValueAsString();
						Console.WriteLine(name);

						if ((certType == P11Helper.CERT_TYPE.SIG && name.Equals("C.CH.SIG"))
							|| (certType == P11Helper.CERT_TYPE.ENC && name.Equals("C.CH.EKEY")))
						{
							// If the label matches but the value is unreadable, the search moves
							// on to later objects.
							if (nameAttribute[1].CannotBeRead == false)
							{
								byte[] value = nameAttribute[1].GetValueAsByteArray();
								// A null value gives an empty string, which still counts as
								// success below.
								certDataB64 = (value != null) ? Convert.ToBase64String(value) : "";
								break;
							}
						}
					}
					session.CloseSession();
				}
			}
			catch (Exception)
			{
				return false;
			}

			// True only if a matching certificate was found. On any exception or no match,
			// certDataB64 stays null.
			return (certDataB64 != null);
		}

		/// <summary>
		/// Check if token with sn has the signing private key object.
		/// </summary>
		/// <param name="serialNumber"></param>
		/// <param name="certType">Type of the requested certificate (SIG is the qualified certificate)</param>
		/// <returns>true if token has signing PKCS#11 attribute, otherwise false</returns>
		public bool HasSigningAttribute(String serialNumber, P11Helper.CERT_TYPE certType)
		{
			ISlot slot = GetTokenWithSerialNumber(Pkcs11, serialNumber, certType);
			if (slot == null)
			{
				return false;
			}

			bool hasSignAttribute = false;

			// Unlike GetCertificateForSlot, session errors are not caught here and reach the
			// caller.
			using (ISession session = slot.OpenSession(SessionType.ReadOnly))
			{
				var searchAttributes = new List<IObjectAttribute>()
					{
						Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
						Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)
					};
				List<IObjectHandle> foundObjects = session.FindAllObjects(searchAttributes);
				/* For Sweden connect, labels are one of:
				 * ref SIG keypair and its certificate
				 * SK.CH.SIG certificate
				 * SK.CH.EKEY certificate */
				var attributes = new List<CKA>()
					{
						 CKA.CKA_SIGN, CKA.CKA_LABEL
					};
				foreach (IObjectHandle obj in foundObjects)
				{
					// The order here is the reverse of GetCertificateForSlot: index 0 is CKA_SIGN
					// and index 1 is CKA_LABEL.
					List<IObjectAttribute> flagsAttribute = session.GetAttributeValue(obj, attributes);
					string name = flagsAttribute[1].GetValueAsString();
					bool isSignAttributeSet = flagsAttribute[0].GetValueAsBool();
					// For both SIG and ENC, the key counts only if its CKA_SIGN flag is set.
					if ((((certType == P11Helper.CERT_TYPE.SIG && name.Equals("SK.CH.SIG"))) && isSignAttributeSet)
						|| (((certType == P11Helper.CERT_TYPE.ENC && name.Equals("SK.CH.EKEY"))) && isSignAttributeSet))
					{
						hasSignAttribute = true;
						break;
					}
				}

				session.CloseSession();
				return hasSignAttribute;
			}
		}

		private System.Security.Cryptography.X509Certificates.X509Certificate getCert(string certB64)
		{
			// Stays null when certB64 is null or empty, is not valid Base64, or is not a
			// certificate. The exception is swallowed.
			System.Security.Cryptography.X509Certificates.X509Certificate cert = null;
			try
			{
				cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certB64));
			}
			catch (Exception)
			{
			}
			return cert;
		}

		/// <summary>
		/// Retrieves a list of available SlotDataEx objects
		/// </summary>
		/// <returns>list of SlotDataEx objects</returns>
		public List<SlotDataEx> GetSlotExList()
		{
			// Lists only tokens whose serial is exactly 16 digits. For example, "1234567890123456"
			// is kept, while "12345" or a serial containing letters is dropped. char.IsDigit also
			// accepts non-ASCII Unicode digits.
			return (from s in GetSlotList(Pkcs11) where _cardWithValidSN(s) 
				select _getSlotExFromSlot(s))
				.ToList();
		}

		private bool _cardWithValidSN(ISlot s)
		{
			var tokenInfo = s.GetTokenInfo();
			return tokenInfo.SerialNumber.All(c => char.IsDigit(c)) &&
					tokenInfo.SerialNumber.Length == 16;
		}
		private SlotDataEx _getSlotExFromSlot(ISlot s)
		{
			MetaLogging.Instance().LogDebug("Getting slot info");
			var slotInfo = s.GetSlotInfo();
			MetaLogging.Instance().LogDebug($"Slot ID: {s.SlotId}");
			ITokenInfo tokenInfo = s.GetTokenInfo();
			string sccert;
			string ecert;
			// Return values are ignored. A missing certificate leaves null, and getCert turns that
			// into a null certificate.
			GetCertificateForSlot(s, P11Helper.CERT_TYPE.SIG, out sccert);
			GetCertificateForSlot(s, P11Helper.CERT_TYPE.ENC, out ecert);

			System.Security.Cryptography.X509Certificates.X509Certificate? enccert = getCert(ecert);
			System.Security.Cryptography.X509Certificates.X509Certificate? sigcert = getCert(sccert);

			return getSlotEx(slotInfo, tokenInfo, sigcert, enccert);
		}

		private SlotDataEx getSlotEx(ISlotInfo slotInfo, ITokenInfo tokenInfo, System.Security.Cryptography.X509Certificates.X509Certificate sigcert, System.Security.Cryptography.X509Certificates.X509Certificate enccert)
		{
			// Defaults for any model not matched below: encryption PIN unlock needed, no infobox,
			// no certificate update, type UNKNOWN.
			SlotDataEx tmpSlotData = new SlotDataEx()
			{
				slotid = (int)slotInfo.SlotId,
				slotDescription = slotInfo.SlotDescription,
				label = tokenInfo.Label,
				model = tokenInfo.Model,
				serialnumber = tokenInfo.SerialNumber,
				sigCert = sigcert,
				encCert = enccert,
				unlockEncPin = true,
				hasInfobox = false,
				certUpdate = false,
				tokenType = SlotDataEx.TokenType.UNKNOWN
			};

			/* Overwrite token type, certUpdate and hasInfobox from model
			 * because older token infos do not set it correctly*/
			if (tmpSlotData.model.StartsWith("ACOS-ID"))
			{
				tmpSlotData.tokenType = SlotDataEx.TokenType.ACOSID;
				tmpSlotData.hasInfobox = true;
				tmpSlotData.certUpdate = true;
				tmpSlotData.label = "a.sign premium ACOS-ID";
				// ACOS-ID models with any other suffix keep the generic label. Models ending in
				// "v3" get the v2.1 label.
				if (tmpSlotData.model.EndsWith("v1"))
				{
					tmpSlotData.label = "a.sign premium ACOS-ID v1";
				}
				else if (tmpSlotData.model.EndsWith("v2.1") || tmpSlotData.model.EndsWith("v3"))
				{
					tmpSlotData.label = "a.sign premium ACOS-ID v2.1";
				}
				else if (tmpSlotData.model.EndsWith("v2"))
				{
					tmpSlotData.label = "a.sign premium ACOS-ID v2";
				}
				else if (tmpSlotData.model.EndsWith("v4.1"))
				{
					tmpSlotData.label = "a.sign premium ACOS-ID v4.1";
				}
            }
			else if (tmpSlotData.model.StartsWith("CardOS 5.3"))
			{
				tmpSlotData.tokenType = SlotDataEx.TokenType.CARDOS53;
				tmpSlotData.hasInfobox = true;
				tmpSlotData.certUpdate = true;
				tmpSlotData.label = "a.sign premium CardOS 5.3";
			}
			else if (tmpSlotData.label.StartsWith("a.sign premium e"))
			{
				// This branch tests the token label rather than the model. An e-Card with an
				// unlisted model keeps UNKNOWN type and hasInfobox false.
				tmpSlotData.label = "a.sign premium e-Card";
				if (tmpSlotData.model.StartsWith("ATOS 5.3"))
				{
					tmpSlotData.tokenType = SlotDataEx.TokenType.ECARDG04;
					// G4 is the only type here that skips the encryption PIN unlock.
					tmpSlotData.unlockEncPin = false;
					tmpSlotData.hasInfobox = true;
					tmpSlotData.label = "a.sign premium e-Card G4";
				}
				else if (tmpSlotData.model.StartsWith("Starcos SPK 3.4+"))
				{
					// This test must stay before the "Starcos SPK 3.4" one, because that shorter
					// prefix also matches "3.4+" models.
					tmpSlotData.tokenType = SlotDataEx.TokenType.ECARDG03B;
					tmpSlotData.hasInfobox = true;
					tmpSlotData.label = "a.sign premium e-Card G3B";
				}
				else if (tmpSlotData.model.StartsWith("Starcos SPK 3.4"))
				{
					tmpSlotData.tokenType = SlotDataEx.TokenType.ECARDG03A;
					tmpSlotData.hasInfobox = true;
					tmpSlotData.label = "a.sign premium e-Card G3A";
				}
				else if (tmpSlotData.model.StartsWith("Starcos SPK 3.1"))
				{
					tmpSlotData.tokenType = SlotDataEx.TokenType.ECARDG02;
					tmpSlotData.hasInfobox = true;
					tmpSlotData.label = "a.sign premium e-Card G2";
				}
			}
			else if (tmpSlotData.model.StartsWith("ACOS EMV-A05"))
			{
				tmpSlotData.tokenType = SlotDataEx.TokenType.ACOS05;
				tmpSlotData.hasInfobox = true;
				tmpSlotData.label = "a.sign premium ACOS 05";
			}
			else if (tmpSlotData.model.StartsWith("ACOS EMV-A04"))
			{
				tmpSlotData.tokenType = SlotDataEx.TokenType.ACOS04;
				tmpSlotData.hasInfobox = true;
				tmpSlotData.label = "a.sign premium ACOS 04";
			}
			else if (tmpSlotData.model.StartsWith("ACOS EMV-A03"))
			{
				// ACOS 03 is the only recognised ACOS model without infobox access.
				tmpSlotData.tokenType = SlotDataEx.TokenType.ACOS03;
				tmpSlotData.label = "a.sign premium ACOS 03";
			}

			return tmpSlotData;
		}

		/// <summary>
		/// Check if card with given serial number is available
		/// </summary>
		/// <param name="pkcs11">Library</param> 
		/// <param name="serialNumber">Serial number of token/card to check</param>
		/// <returns>true if slot with card/token is available, otherwise false</returns>
		private bool CheckCard(IPkcs11Library pkcs11, string serialNumber)
		{
			// find slot from serial number
			ISlot slot = GetTokenWithSerialNumber(pkcs11, serialNumber, P11Helper.CERT_TYPE.ENC);
			if (slot == null)
			{
				return false;
			}

			// Token presence and serial are read again from the slot that was just found.
			var slotInfo = slot.GetSlotInfo();
			var tokenInfo = slot.GetTokenInfo();

			return slotInfo.SlotFlags.TokenPresent && tokenInfo.SerialNumber.Equals(serialNumber);
		}


		/// <summary>
		/// Returns a slot with a token with given serial number
		/// </summary>
		/// <param name="serialNumber">Serial number of token/card for which to find a slot</param>
		/// <param name="certType">Type of the certificate</param>
		/// <returns>A slot with a token with given serial number or null, if no such slot can be found</returns>
		private ISlot GetTokenWithSerialNumber(IPkcs11Library pkcs11, string serialNumber, P11Helper.CERT_TYPE certType)
		{
			// Returns the first present token whose serial matches exactly; the comparison is
			// case-sensitive and ordinal. Returns null when none matches.
			List<ISlot> slots = GetSlotList(pkcs11);

			// Find first slot with token present
			foreach (ISlot slot in slots)
			{
				var slotInfo = slot.GetSlotInfo();
				var tokenInfo = slot.GetTokenInfo();

				if (slotInfo.SlotFlags.TokenPresent && tokenInfo.SerialNumber.Equals(serialNumber))
				{
					return slot;
				}
			}

			return null;
		}


		/// <summary>
		/// Returns the list of slots that have a token present
		/// </summary>
		/// <returns>The list of slots that have a token present</returns>
		private List<ISlot> GetSlotList(IPkcs11Library pkcs11, bool withOrWithoutTokenPresent = false)
		{
			// The default false lists only slots with a token present.
			SlotsType slotType = withOrWithoutTokenPresent ? SlotsType.WithOrWithoutTokenPresent : SlotsType.WithTokenPresent;
			return pkcs11.GetSlotList(slotType);
		}

		/// <summary>
		/// Init signature PIN on card if possible
		/// </summary>
		/// <param name="slot">slot of card</param>
		/// <returns>true if operation succeeds, else false</returns>
		public bool initSigPIN(ISlot slot)
		{
			if (slot == null)
			{
				return false;
			}

			// A null slot returns false before this point. Any exception from the session returns
			// false.
			try
			{
				using ISession session = slot.OpenSession(SessionType.ReadWrite);

				// search sig-key
				List<IObjectAttribute> searchAttributes = new List<IObjectAttribute>();
				searchAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
				searchAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, "SK.CH.SIG"));
				List<IObjectHandle> foundObjects = session.FindAllObjects(searchAttributes);

				// If no SK.CH.SIG key exists, nothing is changed and the method still returns
				// true.
				if (foundObjects.Count > 0)
				{
					// set attributes
					List<IObjectAttribute> attributes = new List<IObjectAttribute>();
					// CKA_SECONDARY_AUTH is cleared only on the first matching key.
					attributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SECONDARY_AUTH, false));

					// set attribute for key
					IObjectHandle oh = foundObjects[0];
					session.SetAttributeValue(oh, attributes);
				}

				session.CloseSession();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// Tries to fetch the ID-Link from card
		/// </summary>
		/// <param name="slot">ISlot representing the card</param>
		/// <param name="idLinkB64">Base64 encoded ID-Link</param>
		/// <returns>true if fetch succeeded otherwise false</returns>
		public bool getIdLink(ISlot slot, out string idLinkB64)
		{
			// On failure the output is an empty string, never null.
			idLinkB64 = "";
			// A null slot throws inside the try, so the method returns false.
			try
			{
				using ISession session = slot.OpenSession(SessionType.ReadOnly);

				List<IObjectAttribute> searchAttributes = new List<IObjectAttribute>();
				searchAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA));
				searchAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, "PERSONENBINDUNG"));
				List<IObjectHandle> foundObjects = session.FindAllObjects(searchAttributes);

				if (foundObjects.Count > 0)
				{
					// Only the first PERSONENBINDUNG data object is read.
					IObjectHandle oh = foundObjects[0];
					List<IObjectAttribute> attributeValues = session.GetAttributeValue(oh, new List<CKA>() { CKA.CKA_VALUE });
					byte[] value = attributeValues[0].GetValueAsByteArray();
					idLinkB64 = Convert.ToBase64String(value);
					return true;
				}
			}
			catch (Exception)
			{

			}

			return false;
		}
	}
}
