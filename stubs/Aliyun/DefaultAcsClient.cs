// Stand-in for the Aliyun.Acs.Core SMS client (aliyun-net-sdk-core is not served and the gateway is not
// reachable here): the client writes the phone numbers and TemplateParam of each request to the console,
// where the message arrives here, and answers as the gateway answers a sent message: Code, Message,
// RequestId and BizId only, no phone numbers and no template parameters.
using System.Text;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using Newtonsoft.Json;

namespace Aliyun.Acs.Core.Http
{
    public enum MethodType
    {
        GET,
        POST
    }

    public class HttpResponse
    {
        public byte[] Content { get; set; }
    }
}

namespace Aliyun.Acs.Core.Profile
{
    public interface IClientProfile
    {
        string RegionId { get; }
    }

    public class DefaultProfile : IClientProfile
    {
        public string RegionId { get; private set; }

        public static DefaultProfile GetProfile(string regionId, string accessKeyId, string secret)
        {
            return new DefaultProfile { RegionId = regionId };
        }
    }
}

namespace Aliyun.Acs.Core.Exceptions
{
    public class ClientException : Exception
    {
        public ClientException(string message)
            : base(message)
        {
        }
    }

    public class ServerException : ClientException
    {
        public ServerException(string message)
            : base(message)
        {
        }
    }
}

namespace Aliyun.Acs.Core
{
    public class CommonRequest
    {
        public MethodType Method { get; set; }

        public string Domain { get; set; }

        public string Version { get; set; }

        public string Action { get; set; }

        public Dictionary<string, string> QueryParameters { get; } = new Dictionary<string, string>();

        public void AddQueryParameters(string name, string value)
        {
            QueryParameters[name] = value;
        }
    }

    public class CommonResponse
    {
        public Http.HttpResponse HttpResponse { get; set; }
    }

    public class DefaultAcsClient
    {
        private readonly IClientProfile _profile;

        public DefaultAcsClient(IClientProfile profile)
        {
            _profile = profile;
        }

        public CommonResponse GetCommonResponse(CommonRequest request)
        {
            request.QueryParameters.TryGetValue("PhoneNumbers", out var phoneNumbers);
            request.QueryParameters.TryGetValue("TemplateParam", out var templateParam);
            Console.WriteLine($"SMS {request.Action} ({_profile.RegionId}) to {phoneNumbers}: {templateParam}");
            var body = new { Code = "OK", Message = "OK", RequestId = Guid.NewGuid().ToString(), BizId = Guid.NewGuid().ToString("N") };
            return new CommonResponse { HttpResponse = new Http.HttpResponse { Content = Encoding.Default.GetBytes(JsonConvert.SerializeObject(body)) } };
        }
    }
}
