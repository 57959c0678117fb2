/*
 * Reads and checks signed definition files laid out as the bytes "PAV1", a little-endian 32-bit
 * header length, a JSON header, then the payload. ReadVerified parses the header, checks its
 * fields against the allowed formats and categories, and hashes the remaining payload against the
 * header's SHA-256. It then asks the given trust to verify the signature over Transcript.
 * Transcript is the signed text: every header field except the signature, each followed by a
 * newline. BuildForTest writes the same layout, signing with an ECDsa key.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace CyleTix.Engine.Abstractions.Definitions;

public sealed record PavHeader(string Magic,string Format,string Version,string CreatedUtc,string ExpiresUtc,string Category,int RecordCount,string Sha256,string Signature);
public static class PavFile
{
 /// <summary>
 /// Only the first format may carry a category other than "malware".
 /// </summary>
 public static readonly string[] Formats=["cyletix-pav","cyletix-pav-bin32","cyletix-pav-multi1"];
 public static readonly string[] Categories=["core","malware","yara","heuristics","network","installed"];
 /// <summary>
 /// RecordCount is formatted with the invariant culture so the signed bytes do not depend on the
 /// machine's locale.
 /// </summary>
 public static byte[] Transcript(PavHeader h)=>Encoding.UTF8.GetBytes(string.Join("\n",[h.Magic,h.Format,h.Version,h.CreatedUtc,h.ExpiresUtc,h.Category,h.RecordCount.ToString(CultureInfo.InvariantCulture),h.Sha256])+"\n");
 public static PavHeader ReadVerified(string path,DefinitionTrust trust){using FileStream s=File.OpenRead(path);return ReadVerified(s,trust);}
 public static PavHeader ReadVerified(Stream s,DefinitionTrust trust)
 {
  // Nine bytes is the smallest file that holds the 8-byte prefix plus one header byte; the upper
  // bound is 256 MiB.
  if(s.Length<9||s.Length>268435456)throw new InvalidDataException("Invalid PAV size");
  Span<byte> head=stackalloc byte[8];s.ReadExactly(head);if(!head[..4].SequenceEqual("PAV1"u8))throw new InvalidDataException("Invalid PAV magic");
  // The length must fit in the bytes after the prefix, so the header read below cannot run past
  // the end of the stream.
  uint len=BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);if(len==0||len>65536||len>s.Length-8)throw new InvalidDataException("Invalid PAV header length");
  byte[] json=new byte[(int)len];s.ReadExactly(json);
  PavHeader h=ParseHeader(json);
  // Transcript holds exactly eight newlines only when no field contains one, so a newline inside a
  // field cannot shift fields within the signed text.
  if(h.Magic!="PAV1"||!Formats.Contains(h.Format)||h.RecordCount<0||!Categories.Contains(h.Category)||(h.Format!="cyletix-pav"&&h.Category!="malware")||string.IsNullOrWhiteSpace(h.Version)||Transcript(h).Count(b=>b==10)!=8||!DateTimeOffset.TryParse(h.CreatedUtc,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out _))throw new InvalidDataException("Invalid PAV metadata");
  // The stream now sits just past the header, so the hash covers only the payload; hex case is
  // ignored.
  if(!string.Equals(Convert.ToHexString(SHA256.HashData(s)),h.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("PAV payload hash mismatch");
  // Malformed Base64 is reported the same way as a failed verification.
  byte[] sig;try{sig=Convert.FromBase64String(h.Signature);}catch(FormatException){throw new InvalidDataException("PAV signature rejected");}
  if(!trust.Verify(Transcript(h),sig))throw new InvalidDataException("PAV signature rejected");
  return h;
 }
 /// <summary>
 /// Rejects a non-object root, repeated property names, and any name outside the nine expected
 /// ones, compared case-sensitively.
 /// </summary>
 private static PavHeader ParseHeader(byte[] json){using JsonDocument d=JsonDocument.Parse(json);JsonElement r=d.RootElement;string[] names={"magic","format","version","createdUtc","expiresUtc","category","recordCount","sha256","signature"};if(r.ValueKind!= JsonValueKind.Object)throw new InvalidDataException("Invalid PAV header");HashSet<string> seen=new(StringComparer.Ordinal);foreach(JsonProperty p in r.EnumerateObject())if(!seen.Add(p.Name)||!names.Contains(p.Name,StringComparer.Ordinal))throw new InvalidDataException("Invalid PAV header field");
  // A field that is absent or not a JSON string throws.
  string S(string n)=>r.TryGetProperty(n,out JsonElement e)&&e.ValueKind==JsonValueKind.String?e.GetString()!:throw new InvalidDataException("Missing PAV field "+n);
  // recordCount must be a JSON number that fits in Int32, so fractional or out-of-range values are
  // rejected.
  if(!r.TryGetProperty("recordCount",out JsonElement rc)||rc.ValueKind!=JsonValueKind.Number||!rc.TryGetInt32(out int count))throw new InvalidDataException("Missing PAV field recordCount");
  return new PavHeader(S("magic"),S("format"),S("version"),S("createdUtc"),S("expiresUtc"),S("category"),count,S("sha256"),S("signature"));
 }
 public static byte[] BuildForTest(ECDsa signer,string category,string version,byte[] payload,int recordCount,DateTimeOffset created)
 {
  string hash=Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
  // Expiry is set one year after creation; the signature starts empty because Transcript does not
  // include it.
  PavHeader h=new("PAV1","cyletix-pav",version,created.ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture),created.AddYears(1).ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture),category,recordCount,hash,"");
  // The signature uses the fixed-length concatenated r and s form rather than DER.
  byte[] sig=signer.SignData(Transcript(h),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
  h=h with{Signature=Convert.ToBase64String(sig)};byte[] json=JsonSerializer.SerializeToUtf8Bytes(new{magic=h.Magic,format=h.Format,version=h.Version,createdUtc=h.CreatedUtc,expiresUtc=h.ExpiresUtc,category=h.Category,recordCount=h.RecordCount,sha256=h.Sha256,signature=h.Signature});
  using MemoryStream output=new();output.Write("PAV1"u8);Span<byte> l=stackalloc byte[4];BinaryPrimitives.WriteUInt32LittleEndian(l,(uint)json.Length);output.Write(l);output.Write(json);output.Write(payload);return output.ToArray();
 }
}
