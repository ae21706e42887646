using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BotWorker.Attributes
{
    /// <summary>
    /// Answers the manager's KeyNotFoundException with 404 and its message as the body.
    /// </summary>
    public class KeyNotFoundFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            if (context.Exception is not KeyNotFoundException exception)
                return;

            context.Result = new NotFoundObjectResult(exception.Message);
            context.ExceptionHandled = true;
        }
    }
}
