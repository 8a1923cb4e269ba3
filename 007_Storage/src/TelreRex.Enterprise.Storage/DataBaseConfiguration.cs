/*
 * Holds the settings needed to reach a database and checks them before use. Validate tests the
 * four string settings and the port, adds one formatted resource message per bad setting to the
 * optional reporter, and returns false if any check failed.
 */
using System.Text;
using TelreRex.Enterprise.Storage.Properties;

namespace TelreRex.Enterprise.Storage;

public class DataBaseConfiguration
{
    public int Port { get; set; }

    public bool Logging { get; set; }

    public bool EnableSensitiveDataLogging { get; set; }

    public string DataBaseName { get; set; } = string.Empty;

    public string User { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string Host { get; set; } = string.Empty;

    public DataBaseConfiguration()
    {
    }

    public DataBaseConfiguration(string dataBaseName, string user, string password, int port, string host, bool logging, bool enableSensitiveDataLogging)
    {
        this.User = user;
        this.Password = password;
        this.Host = host;
        this.Port = port;
        this.DataBaseName = dataBaseName;
        this.EnableSensitiveDataLogging = enableSensitiveDataLogging;
        this.Logging = logging;
    }
    
    /// <summary>
    /// Passing null for reporter still validates the settings but collects no messages.
    /// </summary>
    public bool Validate(StringBuilder? reporter)
    {
        var isValid = true;

        // This local function captures isValid, so each failed check clears the shared flag
        // without stopping the checks that follow.
        void Check(string paramValue, string paramName)
        {
            if (String.IsNullOrWhiteSpace(paramValue))
            {
                reporter?.AppendLine(String.Format(Resource.ArgumentIsWrong, paramName));
                isValid = false;
            }
        }

        Check(this.DataBaseName, nameof(this.DataBaseName));
        Check(this.User, nameof(this.User));
        Check(this.Password, nameof(this.Password));
        Check(this.Host, nameof(this.Host));

        // Zero or negative ports fail, but there is no upper bound, so a port of 70000 passes.
        if (this.Port <= 0)
        {
            reporter?.AppendLine(String.Format(Resource.ArgumentIsWrong, nameof(this.Port)));
            isValid = false;
        }
        
        return isValid;
    }
}
