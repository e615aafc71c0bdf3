using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Miletia.Toolkit.Logging;

namespace Miletia.PluginEngine.Core
{
    /// <summary>
    /// Loads plugin assemblies into the current domain and keeps one action table shared by every
    /// plugin loaded through this instance.
    /// </summary>
    public class PluginContextLoader : IDisposable
    {
        private readonly AppDomain          _pluginContext;
        /// <summary>
        /// Keyed by action name across all plugins, so a name claimed by one plugin cannot be
        /// registered by another.
        /// </summary>
        private readonly IDictionary<string, MethodInfo> _availableActions;

        public PluginContextLoader( )
        {
            // The current domain is used as is; no separate domain is created, so loaded
            // assemblies stay loaded after disposal.
            _pluginContext    = AppDomain.CurrentDomain;
            _availableActions = new Dictionary<string, MethodInfo>( );
            Logger.GetLogger( this ).Info( "Create new plugin context loader for domain : {0}", _pluginContext.FriendlyName );
        }

        #region IDisposable Members

        /// <summary>
        /// Only logs; the action table and loaded assemblies are left as they are.
        /// </summary>
        public void Dispose( )
        {
            Logger.GetLogger( this ).Info( "Disposing plugin context loader : {0}", _pluginContext.FriendlyName );
        }

        #endregion

        public T Load<T>( FileInfo assemblyFile )
        {
            if( assemblyFile == null )
                throw new ArgumentNullException( nameof( assemblyFile ) );

            var assembly = Assembly.LoadFile( assemblyFile.FullName );
            return Load<T>( assembly );
        }

        /// <summary>
        /// Every matching concrete type is instantiated and its actions registered, but only the
        /// last created instance is returned; with no match the result is default(T).
        /// </summary>
        private T Load<T>( Assembly loadedAssembly )
        {
            if( loadedAssembly == null )
                throw new ArgumentNullException( nameof( loadedAssembly ) );

            T plugin;
            plugin = default( T );
            var plugins = loadedAssembly.GetExportedTypes( );
            var pluginType = typeof( T );
            foreach( var type in plugins )
            {
                if( type.IsInterface || type.IsAbstract )
                    continue;

                // A type is kept if it implements the interface by name or is assignable to T;
                // name matching can accept an interface of the same name from another namespace.
                if( ( !pluginType.IsInterface ||
                      type.GetInterface( pluginType.Name ) == null ) &&
                    !pluginType.IsAssignableFrom( type ) )
                    continue;

                if( string.IsNullOrEmpty( type.FullName ) )
                    continue;

                // Create instance of plugin.
                try
                {
                    // Needs a public parameterless constructor; otherwise the type is logged and
                    // skipped, since plugin stays null or keeps the previous instance.
                    plugin = ( T )Activator.CreateInstance( type );
                }
                catch( MissingMethodException ex )
                {
                    // Instance creation failed, do not process other code.
                    string message = $"Unable to create instance of the plugin : {_pluginContext.FriendlyName}";
                    Logger.GetLogger( this ).Error( message, ex );
                }

                // Load actions
                if( plugin == null )
                    continue;

                try
                {
                    var methods = plugin.GetType( ).GetMethods( BindingFlags.Public | BindingFlags.Instance );
                    foreach( var method in methods )
                    {
                        var attributes = method.GetCustomAttributes( typeof( ActionAttribute ), true );

                        // Methods carrying more than one ActionAttribute are ignored as well as
                        // those with none.
                        if( attributes.Length != 1 || !(attributes[ 0 ] is ActionAttribute ) )
                            continue;

                        var actionAttribute = ( ActionAttribute )attributes[ 0 ];
                        // Only void, PluginResult or serializable return types are registered,
                        // matching the branches in ExecutePluginMethod.
                        if( method.ReturnType != typeof( void ) &&
                            method.ReturnType != typeof( PluginResult ) &&
                            !method.ReturnType.IsSerializable )
                        {
                            // Plugin returned type is not supported, do not process.
                            Logger.GetLogger( this ).Error( "The method for action `{0}` is not compatible, refer you to your reseller.", actionAttribute.Name );
                            continue;
                        }

                        // First registration wins; later duplicates are logged and never
                        // reachable.
                        if( !_availableActions.ContainsKey( actionAttribute.Name ) )
                        {
                            _availableActions.Add( actionAttribute.Name, method );
                        } else {
                            Logger.GetLogger( this ).Error( "The action `{0}` is already found, the method cannot be reached from any action, refer you to your reseller.", actionAttribute.Name );
                        }
                    }
                }
                catch( Exception ex )
                {
                    Logger.GetLogger( this ).Error( "Error during retrieve plugin actions", ex );
                }
            }

            return plugin;
        }

        /// <summary>
        /// Execute the method associated to the action 
        /// </summary>
        /// <param name="plugin">The plugin instance</param>
        /// <param name="action">The action to execute</param>
        /// <param name="contextInfo">The context passed to the action method</param>
        /// <returns>The execution response from plugin</returns>
        public PluginResult ExecutePluginMethod( IPlugin plugin, string action, ActionContextInfo contextInfo )
        {
            if( plugin == null )
                throw new ArgumentNullException( nameof( plugin ) );

            if( string.IsNullOrEmpty( action ) )
                throw new ArgumentNullException( nameof( action ) );

            PluginResult resp = null;
            // The action is looked up by name only, so the method may belong to a different plugin
            // type than the instance passed in, which makes Invoke throw and yields an Engine
            // error.
            if( _availableActions.ContainsKey( action ) )
            {
                var method = _availableActions[ action ];
                if( method != null )
                {
                    try
                    {
                        Logger.GetLogger( this ).Info( "Execute action {0} on agent {1} with command {2} issued by {3}",
                                                       action, contextInfo.AgentIdentifier, contextInfo.CommandIdentifier, contextInfo.Issuer );
                        // The action method must take exactly one ActionContextInfo parameter, or
                        // Invoke throws.
                        var result = method.Invoke( plugin, new object[ ] { contextInfo } );
                    
                        if( method.ReturnType == typeof( void ) &&
                            result == null )
                        {
                            // Plugin does not return anything, create a default response.
                            resp = new PluginResult( );
                        }
                        else if( result is PluginResult typedResult )
                        {
                            // Errors reported by the plugin itself are tagged Plugin so callers
                            // can tell them from host failures.
                            if( typedResult.Error )
                                typedResult.ErrorType = ErrorType.Plugin;

                            resp = typedResult;
                        }
                        else if( method.ReturnType.IsSerializable )
                        {
                            // Other serializable results are sent back as JSON text in Data.
                            resp = new PluginResult {Data = JsonConvert.SerializeObject(result)};
                        }
                        else
                        {
                            // Plugin returned a type that is not supported, create a default response.
                            string message = $"The return type of the plugin {plugin.Name} is unknown, refer you to your plugin reseller.";
                            
                            resp = new PluginResult { ErrorType = ErrorType.Engine, Message = message, Data = null };
                        }
                    }
                    catch( Exception ex )
                    {
                        string message = string.Format( "Unable to invoke the method for action `{0}`", action );
                        // The full exception text, including the stack trace, goes in Data.
                        resp = new PluginResult { ErrorType = ErrorType.Engine, Message = message, Data = ex.ToString( ) };
                    }
                }
            }

            // Covers both an unknown action name and a registered null method.
            if( resp == null )
            {
                string message = string.Format( "The action `{0}` was not found for the plugin {1}, refer you to your plugin reseller.", action, plugin.Name );
                resp = new PluginResult { ErrorType = ErrorType.Engine, Message = message, Data = null };
            }

            return resp;
        }
    }
}
