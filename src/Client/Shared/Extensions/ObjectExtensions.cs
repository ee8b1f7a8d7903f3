namespace Shared.Extensions
{
    public static class ObjectExtensions
    {
        public static string PrintClassName(this object obj)
        {
            return obj == null ? "null" : obj.GetType().Name;
        }
    }
}
