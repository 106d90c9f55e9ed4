// A stand-in for the salon's cloud service ("RalvaTec.Cloud.Api"), which can't be had here. It serves only what
// a salon reaches without a licence: the identity check, readiness, and a public licence key it makes at start.
// It never signs anything, so activation always refuses (403). Its address is given with --urls, e.g.
//   dotnet run --project stubs/CloudApi --urls http://127.0.0.1:5080
using System.Security.Cryptography;

string publicKey;
using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256)) publicKey = key.ExportSubjectPublicKeyInfoPem(); // the private half is dropped here
var keyId = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(publicKey)))[..16];

var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/health", () => new { service = "RalvaTec.Cloud.Api", deployment = "ralvatec-local" });
app.MapGet("/health/ready", () => Results.Ok());
app.MapGet("/client/license/public-key", () => new { keyId, publicKey });
app.MapPost("/client/license/activate", () => Results.StatusCode(StatusCodes.Status403Forbidden));
app.Run();
