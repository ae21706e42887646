namespace BotWorker.Abstractions.Extents
{
    public static class TypeExtent
    {
        /// <summary>
        /// Full name with the generic arguments written out, e.g. "Ns.Bot<System.Int32>".
        /// </summary>
        public static string GetFullGenericName(this Type type)
        {
            var name = type.FullName ?? type.Name;
            if (!type.IsGenericType)
                return name;

            var arguments = type.GetGenericArguments().Select(GetFullGenericName);
            return name.Split('`')[0] + "<" + string.Join(",", arguments) + ">";
        }
    }
}
