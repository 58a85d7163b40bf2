// STAND-IN, not the product's backend: a plain in-memory server that lets the program and its tests
// run against this machine. It serves the account and notes REST shape, the translation gateway
// (/v1, /v1/image, /v1/ocr) and speech recognition (/v1/asr). Billing answers unpaid.
// Start: dotnet run --project stubs/Gateway -- --urls http://127.0.0.1:5080
using FastTranslation.Stubs.Gateway;

GatewayApp.Build(args).Run();
