HelpServerStub.HelpServer.Create(args).Run();
