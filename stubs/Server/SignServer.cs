// Stand-in for the office software's side: the HTTP API that the app calls, the jobs it sends to
// pads over the broker, and what it receives back, kept in a folder a run can look at.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sign.Models;
using Sign.Models.FSMOnline;

namespace Sign.Server
{
    public class Account
    {
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("passwort")] public string Password { get; set; }
    }

    public class Customer
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("mandantId")] public int ClientId { get; set; }
        [JsonProperty("konten")] public List<Account> Accounts { get; set; }
        [JsonProperty("filialen")] public List<Branch> Branches { get; set; }
        [JsonProperty("pads")] public List<Pad> Pads { get; set; }
    }

    public class ServerData
    {
        [JsonProperty("kunden")] public List<Customer> Customers { get; set; }
        [JsonProperty("einwilligungen")] public List<Consent> Consents { get; set; }
    }

    public class Job
    {
        public string JobId { get; } = Guid.NewGuid().ToString();
        public string FormId { get; } = Guid.NewGuid().ToString();
        public string PadId { get; set; }
        public Customer Customer { get; set; }
        public bool Consents { get; set; }
        public List<(GetSignatureResponseItem Signature, string PrivacySignatureId)> Signatures { get; } = new List<(GetSignatureResponseItem, string)>();
        /// <summary>When set, uploads are answered with this error message.</summary>
        public string UploadError { get; set; }
        public bool Deleted { get; set; }
    }

    class Login
    {
        public Customer Customer;
        public string User, HardwareId;
        public Job Job;
    }

    public class SignServer
    {
        readonly int port;
        readonly ServerData data;
        readonly HttpListener http = new HttpListener();
        readonly Dictionary<string, Login> logins = new Dictionary<string, Login>();
        readonly List<Job> jobs = new List<Job>();
        readonly string pdf;

        public SignServer(int port, string folder)
        {
            this.port = port;
            Folder = Directory.CreateDirectory(folder).FullName;
            var dataFolder = AppContext.BaseDirectory;
            data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(Path.Combine(dataFolder, "daten.json")));
            pdf = Path.Combine(dataFolder, "vertrag.pdf");
            Broker = new Broker(port + 1);
            http.Prefixes.Add(Url + "/");
        }

        public string Url => "http://127.0.0.1:" + port;

        /// <summary>Job PDFs and what the app sent: {signatureId}.png, einwilligungen-{signatureId}.json.</summary>
        public string Folder { get; }

        public Broker Broker { get; }

        public void Start()
        {
            Broker.Start();
            http.Start();
            Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await http.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            http.Close();
            Broker.Stop();
        }

        /// <summary>A job for a pad, one signature per signee, published on the pad's subscription.</summary>
        public Job CreateJob(string padId, string[] signees, bool consents, bool privacySignature)
        {
            var job = new Job
            {
                PadId = padId,
                Customer = data.Customers.First(c => c.Pads.Any(p => p.Id == padId)),
                Consents = consents
            };
            foreach (var signee in signees)
                job.Signatures.Add((new GetSignatureResponseItem { SignatureId = Guid.NewGuid().ToString(), Signee = signee }, privacySignature ? Guid.NewGuid().ToString() : null));
            File.Copy(pdf, Path.Combine(Folder, job.JobId + ".pdf"));
            lock (jobs)
                jobs.Add(job);
            Broker.Publish("sign" + job.Customer.Id, padId, JsonConvert.SerializeObject(NextMessage(job)));
            return job;
        }

        /// <summary>The app link that opens the job on a student's device.</summary>
        public string CreateStudentLink(Job job)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (logins)
                logins[token] = new Login { Customer = job.Customer, Job = job };
            return "https://app.signpad.example/sign/student/" + token;
        }

        public Job FindJob(string jobId)
        {
            lock (jobs)
                return jobs.FirstOrDefault(j => j.JobId == jobId);
        }

        /// <summary>The bus message of the job's next unsigned signature, null when all are signed.</summary>
        public SignServiceBusMessage NextMessage(Job job)
        {
            var next = job.Signatures.FirstOrDefault(s => !s.Signature.Signed);
            if (next.Signature == null)
                return null;
            return new SignServiceBusMessage
            {
                JobId = job.JobId,
                FormId = job.FormId,
                PadId = job.PadId,
                SignatureId = next.Signature.SignatureId,
                Consents = job.Consents,
                Signee = next.Signature.Signee,
                FileUrl = Url + "/dokumente/" + job.JobId + ".pdf",
                PrivacySignatureId = next.PrivacySignatureId
            };
        }

        void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var staging = path.StartsWith("/staging/v1/");
            int status = 200;
            object answer;
            try
            {
                if (path.StartsWith("/dokumente/") || path == "/sign/demo-contract.pdf")
                {
                    var file = path == "/sign/demo-contract.pdf" ? pdf : Path.Combine(Folder, Path.GetFileName(path));
                    context.Response.ContentType = "application/pdf";
                    context.Response.OutputStream.Write(File.ReadAllBytes(file));
                    context.Response.Close();
                    Report($"GET {path} 200");
                    return;
                }
                if (!path.StartsWith("/v1/") && !staging)
                    throw new FileNotFoundException();
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                (status, answer) = Answer(context.Request.HttpMethod, path.Substring(staging ? 12 : 4), context.Request.Headers["Authorization"]?.Replace("Bearer ", ""), body.ToArray());
            }
            catch (FileNotFoundException)
            {
                (status, answer) = (404, new { errorMessage = "Nicht gefunden" });
            }
            Report($"{context.Request.HttpMethod} {path} {status}" + (staging ? " (staging)" : ""));
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        /// <summary>Each request answered, as the console shows it.</summary>
        public List<string> Requests { get; } = new List<string>();

        void Report(string request)
        {
            lock (Requests)
                Requests.Add(request);
            Console.WriteLine(request);
        }

        AuthResponse IssueToken(Customer customer, string user, string hardwareId)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (logins)
                logins[token] = new Login { Customer = customer, User = user, HardwareId = hardwareId };
            return new AuthResponse { Token = token, ExpiresAt = (int)DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds(), CustomerId = customer.Id, ClientId = customer.ClientId };
        }

        (int, object) Answer(string method, string path, string token, byte[] body)
        {
            var parts = path.Split('/');
            T Read<T>() => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body));
            if (method == "POST" && path == "auth")
            {
                var request = Read<AuthRequest>();
                var account = data.Customers.FirstOrDefault(c => c.Accounts.Any(a => a.Email == request.UserName && a.Password == request.Password));
                if (account == null)
                    return (401, new AuthResponse { ErrorMessage = "E-Mail-Adresse oder Passwort falsch." });
                return (200, IssueToken(account, request.UserName, request.HardwareId));
            }
            if (method == "POST" && path == "auth/refresh")
            {
                var request = Read<AuthRefreshRequest>();
                Login login;
                lock (logins)
                    login = logins.Values.FirstOrDefault(l => l.User == request.UserName && l.HardwareId == request.HardwareId && l.Customer.Id == request.CustomerId);
                if (login == null)
                    return (401, new AuthResponse { ErrorMessage = "Die Anmeldung ist abgelaufen." });
                return (200, IssueToken(login.Customer, login.User, login.HardwareId));
            }

            Login caller = null;
            lock (logins)
                if (token == null || !logins.TryGetValue(token, out caller))
                    return (401, new { errorMessage = "Nicht angemeldet" });
            var customer = caller.Customer;
            if (method == "GET" && path == "filialen")
                return (200, customer.Branches);
            if (method == "GET" && path == "unterschriften/pad")
                return (200, customer.Pads);
            if (method == "POST" && path == "unterschriften/pad")
            {
                var pad = Read<Pad>();
                lock (customer.Pads)
                {
                    // A branch has each pad name once: a second one gets the all-zero id.
                    var taken = customer.Pads.Any(p => p.BranchId == pad.BranchId && p.Name == pad.Name);
                    pad.Id = taken ? Guid.Empty.ToString() : Guid.NewGuid().ToString();
                    if (!taken)
                        customer.Pads.Add(pad);
                }
                return (200, new PadCreateResponse { ViewModel = pad });
            }
            if (method == "GET" && parts.Length == 3 && parts[1] == "connectionstring")
                return (200, Broker.ConnectionString);
            if (method == "GET" && parts.Length == 3 && parts[1] == "token")
                return caller.Job != null && parts[2] == token ? (200, NextMessage(caller.Job)) : (404, null);
            if (method == "GET" && parts.Length == 3 && parts[0] == "formulare")
                return (200, data.Consents);

            List<Job> customerJobs;
            lock (jobs)
                customerJobs = jobs.Where(j => j.Customer == customer && !j.Deleted).ToList();
            if (method == "GET" && parts.Length == 2 && parts[0] == "unterschriften")
                return (200, customerJobs.FirstOrDefault(j => j.JobId == parts[1])?.Signatures.Select(s => s.Signature).ToList() ?? new List<GetSignatureResponseItem>());
            if (method == "POST" && path == "unterschriften/einwilligungen")
            {
                var send = Read<SendSignature>();
                File.WriteAllText(Path.Combine(Folder, "einwilligungen-" + send.Id + ".json"), JsonConvert.SerializeObject(send.SelectedConsents));
                return (200, new SignatureCreateResponse { ViewModel = new SignatureCreateResponse.SignatureCreateResponseViewModel { Id = send.Id } });
            }
            if (method == "POST" && parts.Length == 3 && parts[2] == "bild")
            {
                var job = customerJobs.FirstOrDefault(j => j.Signatures.Any(s => s.Signature.SignatureId == parts[1] || s.PrivacySignatureId == parts[1]));
                var error = job == null ? "Unterschrift nicht gefunden" : job.UploadError;
                if (error != null)
                    return (200, new SignatureCreateResponse { Responses = new[] { new SignatureCreateResponse.ErrorResponse { ErrorMessage = error } } });
                File.WriteAllBytes(Path.Combine(Folder, parts[1] + ".png"), body);
                foreach (var signature in job.Signatures.Where(s => s.Signature.SignatureId == parts[1]))
                    signature.Signature.Signed = true;
                return (200, new SignatureCreateResponse { ViewModel = new SignatureCreateResponse.SignatureCreateResponseViewModel { Id = parts[1] } });
            }
            return (404, new { errorMessage = "Nicht gefunden" });
        }
    }
}
