// The office software's side for trying the app: the API on http://127.0.0.1:PORT and the bus on
// PORT+1. Commands: job PADID SIGNEE[,SIGNEE...] [einwilligungen] [datenschutz], link JOBID,
// delete JOBID, fail JOBID MESSAGE, ok JOBID, broker stop|start, quit.
using System;
using System.IO;
using System.Linq;
using Sign.Server;

var port = args.Length > 0 ? int.Parse(args[0]) : int.Parse(Environment.GetEnvironmentVariable("SIGN_SERVER_PORT") ?? "5080");
var server = new SignServer(port, args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "sign-server-" + port));
server.Start();
Console.WriteLine($"Server: {server.Url} (Bus: Port {port + 1}), Ablage: {server.Folder}");
string line;
while ((line = Console.ReadLine()) != null && line != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var job = words.Length > 1 ? server.FindJob(words[1]) : null;
    switch (words.FirstOrDefault())
    {
        case "job" when words.Length > 2:
            job = server.CreateJob(words[1], words[2].Split(','), words.Contains("einwilligungen"), words.Contains("datenschutz"));
            Console.WriteLine("Auftrag " + job.JobId);
            break;
        case "link" when job != null:
            Console.WriteLine(server.CreateStudentLink(job));
            break;
        case "delete" when job != null:
            job.Deleted = true;
            break;
        case "fail" when job != null:
            job.UploadError = string.Join(' ', words.Skip(2));
            break;
        case "ok" when job != null:
            job.UploadError = null;
            break;
        case "broker" when words.Length > 1:
            if (words[1] == "stop") server.Broker.Stop(); else server.Broker.Start();
            break;
        default:
            Console.WriteLine("Befehle: job PADID SIGNEE[,SIGNEE] [einwilligungen] [datenschutz], link JOBID, delete JOBID, fail JOBID TEXT, ok JOBID, broker stop|start, quit");
            break;
    }
}
// Without a console (started in the background) it serves until it is ended.
if (line == null)
    await System.Threading.Tasks.Task.Delay(-1);
server.Stop();
