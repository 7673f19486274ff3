// Stand-in for the OPC Foundation UA .NET Standard stack (namespace Opc.Ua), which no package registry
// here serves. It has only the members the module calls: no wire protocol, no security, no subscriptions.
using System;
using System.Collections.Generic;
using System.IO;

namespace Opc.Ua
{
    /// <summary>
    /// What a server application is started with.
    /// </summary>
    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public ServerConfiguration ServerConfiguration { get; set; } = new ServerConfiguration();
    }

    /// <summary>
    /// The addresses a server serves and the user tokens it accepts.
    /// </summary>
    public class ServerConfiguration
    {
        public List<string> BaseAddresses { get; set; } = new List<string>();
        public List<UserTokenPolicy> UserTokenPolicies { get; set; } = new List<UserTokenPolicy>();
    }

    public enum UserTokenType
    {
        Anonymous,
        UserName,
        Certificate
    }

    /// <summary>
    /// Allows sessions whose identity token is of one type.
    /// </summary>
    public class UserTokenPolicy
    {
        public UserTokenPolicy(UserTokenType tokenType)
        {
            TokenType = tokenType;
        }

        public UserTokenType TokenType { get; set; }
    }

    /// <summary>
    /// The identity a client presents when it opens a session.
    /// </summary>
    public abstract class UserIdentityToken
    {
        public abstract UserTokenType TokenType { get; }
    }

    public class AnonymousIdentityToken : UserIdentityToken
    {
        public override UserTokenType TokenType => UserTokenType.Anonymous;
    }

    public class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; }
        public string DecryptedPassword { get; set; }

        public override UserTokenType TokenType => UserTokenType.UserName;
    }

    public interface IUserIdentity
    {
        string DisplayName { get; }
    }

    /// <summary>
    /// The identity a session runs under.
    /// </summary>
    public class UserIdentity : IUserIdentity
    {
        public UserIdentity()
        {
            DisplayName = "Anonymous";
        }

        public UserIdentity(UserNameIdentityToken token)
        {
            DisplayName = token.UserName;
        }

        public string DisplayName { get; }
    }

    /// <summary>
    /// A failed service call; the message is the status name, such as BadNodeIdUnknown.
    /// </summary>
    public class ServiceResultException : Exception
    {
        public ServiceResultException(string statusName)
            : base(statusName)
        {
        }
    }

    /// <summary>
    /// Version facts, read from this assembly.
    /// </summary>
    public static class Utils
    {
        public static string GetAssemblySoftwareVersion()
        {
            return typeof(Utils).Assembly.GetName().Version.ToString();
        }

        public static string GetAssemblyBuildNumber()
        {
            return typeof(Utils).Assembly.GetName().Version.Build.ToString();
        }

        public static DateTime GetAssemblyTimestamp()
        {
            return File.GetLastWriteTimeUtc(typeof(Utils).Assembly.Location);
        }
    }
}
