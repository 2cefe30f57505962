// Stands in for the backup agent's libraries (psadumpschema): the members that torvovio.Hg calls.
using psadumpschema.Types;

namespace psadumpschema
{
    public class DbServer
    {
        public DatabaseTypeEntity type;
        public string host;
        public ushort? port;
        public DbAdmin dbAdmin;
    }

    public class DbAdmin
    {
        public string name;
        public Password password;
    }

    public class Database
    {
        public string name;

        public Database(string name)
        {
            this.name = name;
        }
    }
}

namespace psadumpschema.Types
{
    public class Password
    {
        public string value;

        public Password(string value)
        {
            this.value = value;
        }
    }

    /// <summary>
    /// The database type by name: "mysql" or "postgresql".
    /// </summary>
    public class DatabaseTypeEntity
    {
        public string name;

        public DatabaseTypeEntity(string name)
        {
            this.name = name;
        }
    }
}
