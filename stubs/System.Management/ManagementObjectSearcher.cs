// Stand-in for WMI's System.Management, which Mono doesn't implement. It holds only the members
// that MainForm.FindDevicePort uses. The PnP entities of this machine are read from the file
// Win32_PnPEntity.txt in the working directory: one entity a line, its PNPDeviceID, a tab, then
// its Caption. No file means no devices. The device stand-in (stubs/device.py) writes its line
// there while it is plugged in.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string queryString;

        public ManagementObjectSearcher( string queryString )
        {
            this.queryString = queryString;
        }

        // Runs the query: "SELECT * FROM <class> [WHERE <property> LIKE '<pattern>']", where '%'
        // in the pattern matches any run of characters.
        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match( queryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s+LIKE\s+'([^']*)')?\s*$", RegexOptions.IgnoreCase );
            if ( !query.Success )
                throw new ArgumentException( "Unsupported query: " + queryString );

            List<ManagementObject> found = new List<ManagementObject>();
            string file = query.Groups[1].Value + ".txt";
            if ( !File.Exists( file ) )
                return new ManagementObjectCollection( found );

            Regex like = null;
            if ( query.Groups[2].Success )
                like = new Regex( "^" + Regex.Escape( query.Groups[3].Value ).Replace( "%", ".*" ) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline );
            foreach ( string line in File.ReadAllLines( file ) )
            {
                string[] fields = line.Split( '\t' );
                if ( fields.Length < 2 )
                    continue;
                ManagementObject entity = new ManagementObject( fields[0], fields[1] );
                if ( like == null || like.IsMatch( entity[query.Groups[2].Value]?.ToString() ?? "" ) )
                    found.Add( entity );
            }
            return new ManagementObjectCollection( found );
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection( List<ManagementObject> objects )
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );

        internal ManagementObject( string pnpDeviceId, string caption )
        {
            properties["PNPDeviceID"] = pnpDeviceId;
            properties["Caption"] = caption;
        }

        public object this[string propertyName] => properties.TryGetValue( propertyName, out object value ) ? value : null;

        public void Dispose()
        {
        }
    }
}
