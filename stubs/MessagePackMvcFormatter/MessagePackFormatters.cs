// Stand-in for MessagePack.AspNetCoreMvcFormatter: reads and writes MVC bodies of type application/x-msgpack with MessagePackSerializer.
using Microsoft.AspNetCore.Mvc.Formatters;

namespace MessagePack.AspNetCoreMvcFormatter
{
    public class MessagePackOutputFormatter : OutputFormatter
    {
        private const string CONTENT_TYPE = "application/x-msgpack";

        /// <summary>
        /// No options parameter, unlike the library's constructor; DefaultOptions always apply.
        /// </summary>
        public MessagePackOutputFormatter()
        {
            SupportedMediaTypes.Add(CONTENT_TYPE);
        }

        public override Task WriteResponseBodyAsync(OutputFormatterWriteContext context)
        {
            var type = context.Object?.GetType() ?? context.ObjectType ?? typeof(object);
            return MessagePackSerializer.SerializeAsync(type, context.HttpContext.Response.Body, context.Object, MessagePackSerializer.DefaultOptions, context.HttpContext.RequestAborted);
        }
    }

    public class MessagePackInputFormatter : InputFormatter
    {
        private const string CONTENT_TYPE = "application/x-msgpack";

        public MessagePackInputFormatter()
        {
            SupportedMediaTypes.Add(CONTENT_TYPE);
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var result = await MessagePackSerializer.DeserializeAsync(context.ModelType, context.HttpContext.Request.Body, MessagePackSerializer.DefaultOptions, context.HttpContext.RequestAborted);
            return await InputFormatterResult.SuccessAsync(result);
        }
    }
}
