// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled into the
// module on non-Windows builds only. Keys are kept as folders under the folder that the environment
// variable JALSAVIA_REGISTRY names: one folder per hive (HKEY_CURRENT_USER, ...), one folder level per
// backslash of a subkey path. The values of a key are the lines of the plain text file values.txt in
// its folder, one line per value: name, kind and data, separated by tabs; the strings of a MultiString
// value are separated by tabs too, and Binary data is written as hex digits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey( "HKEY_LOCAL_MACHINE" );
        public static readonly RegistryKey CurrentUser = new RegistryKey( "HKEY_CURRENT_USER" );
        public static readonly RegistryKey Users = new RegistryKey( "HKEY_USERS" );
        public static readonly RegistryKey CurrentConfig = new RegistryKey( "HKEY_CURRENT_CONFIG" );
        public static readonly RegistryKey ClassesRoot = new RegistryKey( "HKEY_CLASSES_ROOT" );
    }

    public class RegistryKey : IDisposable
    {
        private string strKeyName;

        internal RegistryKey ( string strName )
        {
            strKeyName = strName;
        }

        // The key's folder, found anew on each call, so the variable may change between calls
        private string KeyFolder()
        {
            string strRoot = Environment.GetEnvironmentVariable( "JALSAVIA_REGISTRY" );
            if ( string.IsNullOrEmpty( strRoot ) == true )
            {
                throw new InvalidOperationException( "JALSAVIA_REGISTRY does not name the registry folder" );
            }
            return Path.Combine( new[] { strRoot }.Concat( strKeyName.Split( '\\', StringSplitOptions.RemoveEmptyEntries ) ).ToArray() );
        }

        private string ValuesFile()
        {
            return Path.Combine( KeyFolder(), "values.txt" );
        }

        // Each stored value as name, kind and data; value names are case-insensitive as on Windows
        private List<string[]> ReadValues()
        {
            if ( File.Exists( ValuesFile() ) == false )
            {
                return new List<string[]>();
            }
            return File.ReadAllLines( ValuesFile() ).Where( strLine => strLine.Length != 0 ).Select( strLine => strLine.Split( '\t', 3 ) ).ToList();
        }

        private string[] FindValue( string name )
        {
            return ReadValues().FirstOrDefault( arrValue => string.Equals( arrValue[ 0 ], name, StringComparison.OrdinalIgnoreCase ) );
        }

        public RegistryKey OpenSubKey( string name, bool writable )
        {
            var objKey = new RegistryKey( strKeyName + "\\" + name );
            return Directory.Exists( objKey.KeyFolder() ) ? objKey : null;
        }

        public object GetValue( string name, object defaultValue )
        {
            return GetValue( name, defaultValue, RegistryValueOptions.None );
        }

        // As on Windows, ExpandString data comes back with its %NAME% references expanded unless
        // DoNotExpandEnvironmentNames is given
        public object GetValue( string name, object defaultValue, RegistryValueOptions options )
        {
            string[] arrValue = FindValue( name );
            if ( arrValue == null )
            {
                return defaultValue;
            }
            switch ( Enum.Parse<RegistryValueKind>( arrValue[ 1 ] ) )
            {
                case RegistryValueKind.DWord: return int.Parse( arrValue[ 2 ] );
                case RegistryValueKind.QWord: return long.Parse( arrValue[ 2 ] );
                case RegistryValueKind.MultiString: return arrValue[ 2 ].Split( '\t' );
                case RegistryValueKind.Binary: return Convert.FromHexString( arrValue[ 2 ] );
                case RegistryValueKind.ExpandString when options != RegistryValueOptions.DoNotExpandEnvironmentNames: return Environment.ExpandEnvironmentVariables( arrValue[ 2 ] );
                default: return arrValue[ 2 ];
            }
        }

        public RegistryValueKind GetValueKind( string name )
        {
            string[] arrValue = FindValue( name );
            if ( arrValue == null )
            {
                throw new IOException( "The value " + name + " does not exist" );
            }
            return Enum.Parse<RegistryValueKind>( arrValue[ 1 ] );
        }

        public void SetValue( string name, object value, RegistryValueKind valueKind )
        {
            string strData;
            try
            {
                switch ( valueKind )
                {
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString: strData = value.ToString(); break;
                    case RegistryValueKind.DWord: strData = Convert.ToInt32( value ).ToString(); break;
                    case RegistryValueKind.QWord: strData = Convert.ToInt64( value ).ToString(); break;
                    case RegistryValueKind.MultiString when value is string[] arrStrings: strData = string.Join( "\t", arrStrings ); break;
                    case RegistryValueKind.Binary when value is byte[] arrBytes: strData = Convert.ToHexString( arrBytes ); break;
                    default: throw new ArgumentException( "A " + valueKind + " value cannot be written from " + value.GetType().Name );
                }
            }
            catch ( Exception objException ) when ( objException is FormatException || objException is OverflowException )
            {
                throw new ArgumentException( "The value " + value + " cannot be written as " + valueKind, objException );
            }

            List<string[]> lstValues = ReadValues();
            lstValues.RemoveAll( arrValue => string.Equals( arrValue[ 0 ], name, StringComparison.OrdinalIgnoreCase ) );
            lstValues.Add( new[] { name, valueKind.ToString(), strData } );
            File.WriteAllLines( ValuesFile(), lstValues.Select( arrValue => string.Join( "\t", arrValue ) ) );
        }

        public void Dispose()
        {
        }
    }
}
