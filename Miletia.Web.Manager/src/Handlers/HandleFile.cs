using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository.File;
using Miletia.FileTransfer.Extensions;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Web.Manager.Handlers
{
   /// <summary>
   /// File transfers through the handler: an agent downloads the repository file of a task it
   /// runs, or uploads files into the repository.
   /// </summary>
   public class HandleFile
   {
      private readonly IDaoContext _daoContext;

      public HandleFile( IDaoContext daoContext )
      {
         if( daoContext == null )
            throw new ArgumentNullException( "daoContext" );

         _daoContext = daoContext;
      }

      /// <summary>
      /// Writes the file given by the agentId, taskId and fileId query values to the response,
      /// when that agent is downloading that task; otherwise answers 404. Returns nothing to wrap.
      /// </summary>
      public object FileDownload( HttpContext context )
      {
         int agentId, taskId, fileId;
         int.TryParse( context.Request.QueryString[DownloadExtension.agentIdParam], out agentId );
         int.TryParse( context.Request.QueryString[DownloadExtension.taskIdParam], out taskId );
         int.TryParse( context.Request.QueryString[DownloadExtension.fileIdParam], out fileId );

         FileBasePoco file = null;
         if( _daoContext.DaoFactory.CreateDaoTaskManager( _daoContext.Transaction ).IsAgentDownloading( agentId, taskId ))
         {
            file = _daoContext.Create<DaoFileBase>().Get( fileId );
         }

         var path = file != null ? Path.Combine( file.GetRepositoryFileFolder(), file.Guid.ToString() ) : null;
         if( path == null || !File.Exists( path ))
         {
            Logger.GetLogger( this ).Error( "Unable to process download file with id {0} for the agent {1}, abort download", fileId, agentId );
            context.Response.StatusCode = 404;
            return null;
         }

         context.Response.ContentType = "application/octet-stream";
         context.Response.AddHeader( "Content-Disposition", "attachment; filename=\"" + file.Filename + "\"" );
         context.Response.TransmitFile( path );
         return null;
      }

      /// <summary>
      /// Stores each posted file in the repository under a new Guid and returns those Guids.
      /// </summary>
      public object FileUpload( HttpContext context )
      {
         var folder = HostingEnvironment.MapPath( "~/" + FileBasePoco.REPOSITORY_FILES );
         Directory.CreateDirectory( folder );

         var stored = new List<Guid>();
         foreach( string key in context.Request.Files )
         {
            var guid = Guid.NewGuid();
            context.Request.Files[key].SaveAs( Path.Combine( folder, guid.ToString() ));
            stored.Add( guid );
         }

         Logger.GetLogger( this ).Info( "{0} file(s) uploaded by {1}", stored.Count, context.Request.UserHostAddress );
         return stored;
      }
   }
}
