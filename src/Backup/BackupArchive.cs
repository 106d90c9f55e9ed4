/*
 * Encrypts a file into a chunked AES-GCM stream and decrypts it back. The stream holds the magic
 * bytes, an 8-byte random salt, then records made of a 4-byte little-endian length, that many
 * ciphertext bytes and a 16-byte tag. Each record's nonce is the salt followed by a big-endian
 * counter, and its length bytes are authenticated as associated data. A zero-length record ends
 * the stream.
 */
using System.Security.Cryptography;
namespace RalvaTec.Local.Backup;
public static class BackupArchive{private static readonly byte[] Magic="TPBACKUP1"u8.ToArray();
public static void Encrypt(string source,string destination,byte[] key){using var input=File.OpenRead(source);using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);var salt=RandomNumberGenerator.GetBytes(8);output.Write(Magic);output.Write(salt);using var aes=new AesGcm(key,16);var chunk=new byte[1048576];uint i=0;int read;
// The loop stops only after a read returns 0, so a 1048576-byte file gives one full record and
// then the empty end record.
do{read=input.ReadAtLeast(chunk,chunk.Length,false);var nonce=new byte[12];salt.CopyTo(nonce,0);System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),i++);var length=new byte[4];System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length,read);var encrypted=new byte[read];var tag=new byte[16];aes.Encrypt(nonce,chunk.AsSpan(0,read),encrypted,tag,length);output.Write(length);output.Write(encrypted);output.Write(tag);}while(read!=0);output.Flush(true);}
/// <summary>
/// Plaintext is written as each record verifies. If a later record fails or the file is cut short,
/// the catch deletes the destination, but only once this call has created it.
/// </summary>
public static void Decrypt(string source,string destination,byte[] key){using var input=File.OpenRead(source);var magic=new byte[Magic.Length];input.ReadExactly(magic);if(!magic.SequenceEqual(Magic))throw new InvalidDataException("Unsupported backup");var salt=new byte[8];input.ReadExactly(salt);using var aes=new AesGcm(key,16);uint i=0;var committed=false;try{using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);committed=true;while(true){var raw=new byte[4];input.ReadExactly(raw);var length=System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(raw);if(length is<0 or>1048576)throw new InvalidDataException("Invalid backup record");var encrypted=new byte[length];input.ReadExactly(encrypted);var tag=new byte[16];input.ReadExactly(tag);var plain=new byte[length];var nonce=new byte[12];salt.CopyTo(nonce,0);System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),i++);aes.Decrypt(nonce,encrypted,tag,plain,raw);if(length==0){if(input.Position!=input.Length)throw new InvalidDataException("Unexpected backup data");break;}output.Write(plain);}}catch{if(committed)File.Delete(destination);throw;}}}
