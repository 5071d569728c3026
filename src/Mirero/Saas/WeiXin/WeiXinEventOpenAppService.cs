/*
 * Handles WeChat authorization event callbacks. GET and POST share the action name Event, and both
 * write the received XML body back to the response. The root element is renamed to xml before
 * writing, so the response root is xml whatever root the body arrived with.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using Mirero.Saas.Weixin.Event;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Xml.Linq;

namespace Mirero.Saas.WeiXin
{
    public class WeiXinEventOpenAppService : WeiXinEventBaseAppService
    {
        public IHttpContextAccessor _httpContext { get; set; }

        /// <summary>
        /// 授权相关事件处理入口
        /// </summary> 
        [ActionName("Event")]
        [HttpGet]
        public virtual async Task EventGetAsync(string msg_signature, string timestamp, string nonce, [FromBody] XElement xml = null)
        {
            HttpContext context = _httpContext.HttpContext;
            await ResponseBodyXmlAsync(context,xml);
        }

        /// <summary>
        /// 授权相关事件处理入口
        /// </summary> 
        [ActionName("Event")]
        [HttpPost]
        public virtual async Task EventPostAsync(string msg_signature, string timestamp, string nonce, [FromBody] XElement xml)
        {
            HttpContext context = _httpContext.HttpContext;   
            await ResponseBodyXmlAsync(context, xml);
        }

        protected async Task ResponseBodyXmlAsync(HttpContext context, XElement xml)
        {
            // With no body, the response is left empty.
            if (xml == null)
            {
                return;
            }
            xml.Name = "xml";
            using (var ms = new MemoryStream())
            {
                // Serialized to a memory stream first, so the whole document goes out in one write
                // with the content type already set.
                xml.Save(ms);
                context.Response.ContentType = "application/xml";
                await context.Response.Body.WriteAsync(ms.ToArray());
            }
        }
  
    }

    /// <summary>
    /// Plain holder for the fields of a WeChat event message.
    /// </summary>
    public class EventDto
    {
        public string ToUserName { get; set; }
        public string FromUserName { get; set; }
        public int CreateTime { get; set; }
        public string MsgType { get; set; }
        public string Event { get; set; }
        public string EventKey { get; set; }
        public string Ticket { get; set; }
    }
}
