/*
 * Base for third-party login and payment channels: Domain and Error enums, an abstract Validate,
 * and HTTP helpers. Both Request overloads return the response body as a string. Post parses the
 * body into a JSONObject. A response that arrives without status OK sets ErrLoginChannelDown and
 * returns null. Exceptions from the web request are not caught.
 */
using System.IO;
using System.Net;
using Alvotia.EasySocket.Common;

namespace Alvotia.EasySocket.Server.ThirdPartyChannel {
    public abstract class ThirdChannel {
        public enum Domain {
            JG = 1,
            UDID = 2,
            JGTEST = 3,
            GameCenter = 4,
            GooglePlay = 5,
            FaceBook = 6,
            Huawei = 7,
            KZ = 8
        }

        public enum Error {
            None = 0,
            ErrInvalidToken = 11, //token无效
            ErrInvalidParameter = 12,
            ErrGetAccountRolesFaild = 13, //取角色失败
            ErrLoginWithBadToken = 14, //bad token
            ErrLoginExpiredToken = 15, //命令过期
            ErrLoginChannelDown = 16, //渠道故障
            ErrLoginAuthFailed = 17, //身份认证失败，即token验证失败
            ErrLoginAppIdMismatch = 18, //appId不匹配
            ErrAuthenticationEmpty = 19, //认证字段不全
            ErrInvalidMainDomain = 20, //主包渠道不合法
            ErrInvalidSign = 21,
            ErrDbServerDown = 25, //db服务器无法连接
            ErrCenterServerDown = 26, //center服务器无法连接
            ErrServerIsFull = 28, //服务器满人
            ErrAuthPlayerDisabled = 30, //账号被禁用
            ErrAuthPlayerFreeze = 31, //账号被冻结
            ErrOrderServeriUnAvailable = 40, //充值服务器不可用
            ErrOrderVerifyFailed = 41, //充值验证失败
            PacketLengthExceeded = 60, //数据包超过限制
            PacketReadFailed = 61, //文件读取失败
            RequestTimeout = 62, //请求超时
            ConnectFailed = 63, //连接失败
        }

        protected string Url;
        protected string bi;
        protected string AppId; //应用的唯一标识，按合作商需要的格式分配（第一期使用数字形式）
        protected string AppKey; //用于生成md5验证码串
        protected string AppSecret; //用于验证服务器返回的登录串是否合法
        protected string PayKey; //用于充值支付

        public abstract Error Validate(JSONObject authentication, JSONObject parameters, ref string userName,
            out string userId);

        public string Request(string url, string content, out Error error) {
            // The full request body is logged at info level.
            Log.GetLogger().InfoFormat("third party channel verify {0}: {1}", url, content);
            // 创建post请求
            var request = (HttpWebRequest) System.Net.WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            // The body is written before GetResponse; this overload sets no Timeout, so the
            // request default applies.
            StringUtils.WriteUtf8String(request.GetRequestStream(), content);

            // post数据验证sign
            var response = (HttpWebResponse) request.GetResponse();

            if (response.StatusCode != HttpStatusCode.OK) {
                Log.GetLogger().ErrorFormat("verify{0} HTTP failed", url);
                error = Error.ErrLoginChannelDown;
                // The response is closed on the failure path; on success, disposing the reader
                // closes the response stream.
                response.Close();
                return null;
            }

            string result;
            using (var sr = new StreamReader(response.GetResponseStream())) {
                result = sr.ReadToEnd();
            }

            Log.GetLogger().InfoFormat("verify result {0}", result);
            error = Error.None;
            return result;
        }

        public virtual string Request(string url, out Error error, WebHeaderCollection headers = null) {
            Log.GetLogger().InfoFormat("third party channel verify URL:{0}", url);
            // 创建get
            var request = (HttpWebRequest) System.Net.WebRequest.Create(url);
            if (headers != null) {
                // Replaces the whole header collection instead of adding to it.
                request.Headers = headers;
            }

            var response = (HttpWebResponse) request.GetResponse();

            if (response.StatusCode != HttpStatusCode.OK) {
                Log.GetLogger().ErrorFormat("{0} verify HTTP failed", url);
                error = Error.ErrLoginChannelDown;
                response.Close();
                return null;
            }

            string result;
            using (var sr = new StreamReader(response.GetResponseStream())) {
                result = sr.ReadToEnd();
            }

            // The body is logged at debug level here, unlike the info level used by the POST
            // helpers.
            Log.GetLogger().DebugFormat("{0} verify result {1}", url, result);
            error = Error.None;
            return result;
        }

        protected virtual JSONObject Post(string url, string content, out Error error,
                                          string contentType = "application/json", int timeOutSeconds = 10) {
            Log.GetLogger().InfoFormat("verify {0}: {1}", url, content);
            // error starts as None, so the success path needs no further assignment.
            error = Error.None;

            // 创建post请求
            var request = (HttpWebRequest) System.Net.WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            StringUtils.WriteUtf8String(request.GetRequestStream(), content);
            // Timeout is in milliseconds: the default 10 seconds becomes 10000. It is set after
            // the request stream was already obtained.
            request.Timeout = timeOutSeconds * 1000; //设置超时

            // post数据验证sign
            var response = (HttpWebResponse) request.GetResponse();

            if (response.StatusCode != HttpStatusCode.OK) {
                // Logs the request content and status rather than the URL.
                Log.GetLogger().ErrorFormat("{0} verify HTTP failed status={1}", content, response.StatusCode);
                error = Error.ErrLoginChannelDown;
                response.Close();
                return null;
            }

            string result;
            using (var sr = new StreamReader(response.GetResponseStream())) {
                result = sr.ReadToEnd();
            }

            Log.GetLogger().InfoFormat("verify result {0}", result);

            return new JSONObject(result);
        }
    }
}
