namespace Shared.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>The message of the exception followed by those of its inner exceptions.</summary>
        public static string GetMessage(this Exception exception)
        {
            if (exception == null) return string.Empty;

            var messages = new List<string>();
            for (var current = exception; current != null; current = current.InnerException)
            {
                messages.Add($"{current.GetType().Name}: {current.Message}");
            }

            return string.Join(" ---> ", messages);
        }
    }
}
