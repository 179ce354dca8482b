// Stand-in for the NClip server: starts the in-memory replacement, e.g. with
// --urls http://127.0.0.1:5080 (and --UploadLimitBytes N for the chunked upload limit).
NClipServer.StandInServer.Build(args).Run();
