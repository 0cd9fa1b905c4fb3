// Stand-in for the PrivatePortMap relay server, which this source does not hold.
PrivatePortMap.RelayServer.Build(args).Run();
