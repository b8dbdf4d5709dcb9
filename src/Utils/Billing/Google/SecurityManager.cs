/*
 * Checks a Play purchase's signed data against its signature using an RSA public key held in this
 * class. VerifyPurchase rejects empty input and assembles the base64 key text from four constants
 * passed through DataUtils.Transform and joined with separator characters. GeneratePublicKey then
 * turns that text into a Java public key, and Verify runs the SHA1withRSA check, reporting any
 * mismatch to logs and crash tracking.
 */
using Android.Util;
using Microsoft.AppCenter.Crashes;
using NLog;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Babel.Android.Utils.Billing.Google
{
  public class SecurityManager
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private const string KEY_FACTORY_ALGORITHM = "RSA";
    private const string SIGNATURE_ALGORITHM = "SHA1withRSA";

    private const string STRING_1 =
      "LHHCHk@OCfjpijhF8v1C@PDG@@NB@P9@LHHCBfJB@PD@t73bJfrQ7Wsv9IV18ih9sX2HiCNsu0Q[hI.Mv7M0Mstqh{LiU0@nmKPb4G";

    private const string STRING_2 = "T6W-smlN)Ia5`Mf0zrUFgj5tqosI)A)IDuNQ[U[WvjAv6n[jFAHIIaqauk";

    private const string STRING_3 =
      "FE6h`M36sWTaF`{tI1hwpnnhtHb;5VNNv@YdnWG@bhDU2zDrL22jTfi1z4bHdyrZ{WEPHjmh:e7lbBZderUFraQrUfGvgWsVgeM4QkGr`DltBDh[Gf[J3o";

    private const string STRING_4 =
      "Mh`Evau|UEGtali~gm56UHa3M|n0RA~^AeVAjG1}kIVpf1WQuKFU=G4peO^FL52H`KGt+gtP0\\O/hkusQnp=2e}NLJlk@iNal6@s]o0~sM@EUEF";

    /// <summary>
    /// Verifies that the data was signed with the given signature
    /// </summary>
    /// <param name="signedData">Signed data</param>
    /// <param name="signature">Signature</param>
    /// <returns></returns>
    public static bool VerifyPurchase(string signedData, string signature)
    {
      // Null or empty input returns false without building the key.
      if (string.IsNullOrEmpty(signedData) || string.IsNullOrEmpty(signature))
        return false;

      // Each constant passes through Transform with its own index, 1 to 4, and the pieces are
      // joined with "+", "/" and "X" in that order. Changing any constant, index or separator
      // changes the key, and every verification will then fail.
      var base64Key = DataUtils.Transform(STRING_1, 1) + "+" +
                      DataUtils.Transform(STRING_2, 2) + "/" +
                      DataUtils.Transform(STRING_3, 3) + "X" +
                      DataUtils.Transform(STRING_4, 4);
      // This call is outside Verify's try block, so an exception while building the key reaches
      // the caller of VerifyPurchase.
      var key = GeneratePublicKey(base64Key);

      return Verify(key, signedData, signature);
    }

    private static Java.Security.IPublicKey GeneratePublicKey(string encodedPublicKey)
    {
      var decodedKey = global::Android.Util.Base64.Decode(encodedPublicKey, Base64Flags.Default);
      var keyFactory = Java.Security.KeyFactory.GetInstance(KEY_FACTORY_ALGORITHM);
      // The decoded bytes are parsed as an X.509 SubjectPublicKeyInfo structure by the RSA key
      // factory.
      return keyFactory.GeneratePublic(new Java.Security.Spec.X509EncodedKeySpec(decodedKey));
    }

    /// <summary>
    /// Verifies that the signature from the server matches the computed one on the device.
    /// </summary>
    /// <param name="publicKey">public key associated with the developer account.</param>
    /// <param name="signedData">signed data from server.</param>
    /// <param name="signature">server signature.</param>
    /// <returns>Returns true if the data is correctly signed.</returns>
    private static bool Verify(Java.Security.IPublicKey publicKey, string signedData, string signature)
    {
      try
      {
        var binarySignature = global::Android.Util.Base64.Decode(signature, Base64Flags.Default);
        var verification = Java.Security.Signature.GetInstance(SIGNATURE_ALGORITHM);
        verification.InitVerify(publicKey);
        // The signature is checked over the UTF-8 bytes of signedData exactly as given, so any
        // change to that string, even whitespace, makes the check fail.
        verification.Update(Encoding.UTF8.GetBytes(signedData));

        if (verification.Verify(binarySignature))
        {
          return true;
        }

        // A mismatch is logged and tracked with both values, then reported as false.
        Logger.Debug($"[Verify] FAILED signedData={signedData} signature={signature}");
        var properties = new Dictionary<string, string>
        {
          { "signedData", signedData },
          { "signature", signature },
        };
        Crashes.TrackError(new Exception("[Verify] FAILED"), properties);
        return false;
      }
      catch (Exception e)
      {
        // Errors such as undecodable base64 or an unusable key are logged and fall through to the
        // false return below.
        Logger.Error(e);
      }

      return false;
    }
  }
}
