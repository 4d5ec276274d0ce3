UpdateServerStub.UpdateServer.Create(args).Run();
