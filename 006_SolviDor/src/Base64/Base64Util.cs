/*
 * Names the Base32, Base58 and Base64 alphabet variants and holds encoder and decoder settings in
 * two structs. Every setting except lineBreakCharacters is nullable, so a value left unset can be
 * told apart from false or zero.
 */
using System;

namespace SolviDor.Base64
{
    public enum Base32Type
    {
        standard_rfc4648,
        z_base32,
        crockford_base32,
        base32_hex

    }

    public enum Base58Alphabet
    {
        Bitcoin,
        Flickr,
        Ripple
    }

    public enum Base64Type
    {
        pem_rfc1421,
        mime_rfc2045,
        standard_rfc3548_rfc4648,
        utf7_rfc1642,
        base64url_rfc4648,
        base64url_unpadded_rfc6920,
        y64_yui_lib,
        base64_xml_name_tokens,
        base64_xml_identifiers,
        base64_program_identifiers_v1,
        base64_program_identifiers_v2,
        base64_regex,
        freenet_urlsafe,
        jws_signature
    }

    public struct Base64EncodingOptions
    {
        public Base64Type? type;
        public int? lineLength;
        public bool? padding;
        /// <summary>
        /// As a string, lineBreakCharacters is already a reference type, so null marks it as unset
        /// without a nullable wrapper.
        /// </summary>
        public String lineBreakCharacters;
    }

    public struct Base64DecodingOptions
    {
        public Base64Type? type;
        public bool? failOnCharactersOutsideAlphabet;
    }
}
