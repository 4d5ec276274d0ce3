// Stand-in for the GardeVo partner API and its sign-in server, for running QuareVik's GardeVo
// import on this machine. See GardeVoPartnerApiStub.cs.
// Usage: dotnet run --project stubs/GardeVoPartnerApi -- --port 5083 --source <folder of organisation folders>
await GardeVo.QuareVik.Stubs.PartnerApi.GardeVoPartnerApiStub.Build(args).RunAsync();
