// Stand-in for nopCommerce's validation (Nop.Web.Framework.Validators): FluentValidation base validator, rule helpers,
// and a small MVC filter that runs the registered IValidator<T> of each action argument into ModelState.
using System.Text.RegularExpressions;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web.Framework.Validators;

namespace Nop.Web.Framework.Validators
{
    /// <summary>Base class of the models' validators.</summary>
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }

    public static partial class ValidatorExtensions
    {
        [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase)]
        private static partial Regex EmailRegex();

        /// <summary>
        /// Sets the rule's message from the (locale resource) task, formatted with the arguments when there are any.
        /// The task is awaited here, so the validator's resource look-ups run one after another.
        /// </summary>
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule,
            Task<string> errorMessage, params object[] args)
        {
            var message = errorMessage.GetAwaiter().GetResult();
            return rule.WithMessage(args?.Length > 0 ? string.Format(message, args) : message);
        }

        /// <summary>Valid when empty or shaped like name@domain.tld.</summary>
        public static IRuleBuilderOptions<TModel, string> IsEmailAddress<TModel>(this IRuleBuilder<TModel, string> ruleBuilder)
            => ruleBuilder.Must(value => string.IsNullOrEmpty(value) || EmailRegex().IsMatch(value.Trim()))
                .WithMessage("'{PropertyName}' is not a valid email address.");
    }

    /// <summary>Validates each action argument that has a registered IValidator&lt;T&gt; and adds its errors to ModelState (keyed by property name).</summary>
    public class NopValidationFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            foreach (var argument in context.ActionArguments.Values)
            {
                var type = argument?.GetType();
                if (type == null || type.IsValueType || type == typeof(string))
                    continue;

                if (context.HttpContext.RequestServices.GetService(typeof(IValidator<>).MakeGenericType(type)) is not IValidator validator)
                    continue;

                var result = await validator.ValidateAsync(new ValidationContext<object>(argument), context.HttpContext.RequestAborted);
                foreach (var error in result.Errors)
                    context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
            }

            await next();
        }
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class NopValidationExtensions
    {
        /// <summary>Adds NopValidationFilter to every MVC action, so a controller's ModelState carries the FluentValidation errors.</summary>
        public static IServiceCollection AddNopValidation(this IServiceCollection services)
            => services.Configure<MvcOptions>(options => options.Filters.Add(new NopValidationFilter()));

        /// <summary>As the IServiceCollection overload; returns the builder.</summary>
        public static IMvcBuilder AddNopValidation(this IMvcBuilder builder)
        {
            builder.Services.AddNopValidation();
            return builder;
        }
    }
}
