/*
 * Defines the attribute that tags an API class with its path and call rules (POST required,
 * launcher header required), plus empty base classes that request and response types derive from.
 */
using System;

namespace Bellaro.Share.Data.ApiInterface
{
    /// <summary>
    /// APIのパスと呼び出し条件
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BellaroAuthAttribute : Attribute
    {
        public string Path { get; }

        public bool RequirePostMethod { get; }

        public bool RequireLauncherHeader { get; }

        public BellaroAuthAttribute(string path, bool requirePostMethod, bool requireLauncherHeader)
        {
            Path = path;
            RequirePostMethod = requirePostMethod;
            RequireLauncherHeader = requireLauncherHeader;
        }
    }

    public abstract class ApiRequestBase
    {
    }

    public abstract class ApiResponseBase
    {
    }
}
