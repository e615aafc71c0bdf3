/*
 * Holds the SQL that installs a task purge procedure named DeleteTasks for SQL Server and for
 * MySQL, plus scripts that rebuild three foreign keys with ON DELETE CASCADE.
 * StoredProcedureManager runs these strings through the session in a set order for each dialect.
 * Both procedure bodies pick tasks scheduled before a given date that match the hidden flag, the
 * acknowledgement flag or one of six state values. They detach and remove inactive recurrence
 * data, then delete commands and tasks in batches, sparing tasks still used by recurrences,
 * templates or file agent responses.
 */
using System.Linq;

namespace Miletia.Dao.Purge
{
    internal class StoredProcedureDeleteTasks
    {

        #region MS SQL Server Script

        /// <summary>
        /// Drops and re-adds three named constraints so that deleting a task cascades to
        /// wp_task_assigned and from there, through the composite (Agent_Id, Task_Id) key, to
        /// wp_task_command_response; deleting a command cascades to its responses. All three are
        /// dropped before any is added back, since each ADD reuses the name of a dropped
        /// constraint.
        /// </summary>
        public static string PurgeTaskSqlServerCreateCascade = 
        @"

ALTER TABLE wp_task_assigned
DROP Constraint FK4A8AADF96A9AFD68;


ALTER TABLE wp_task_command_response
DROP Constraint FKC42532326AC1F677;


ALTER TABLE wp_task_command_response
DROP Constraint FKC425323265BC7653;


ALTER TABLE wp_task_command_response
ADD Constraint FKC425323265BC7653
FOREIGN KEY (Agent_Id,Task_Id) REFERENCES wp_task_assigned(Agent_Id,Task_Id) ON DELETE Cascade;


ALTER TABLE wp_task_assigned
ADD Constraint FK4A8AADF96A9AFD68
FOREIGN KEY (Task_Id)REFERENCES wp_task(Id) ON DELETE Cascade;


ALTER TABLE wp_task_command_response
ADD Constraint FKC42532326AC1F677
FOREIGN KEY (task_command_Id)REFERENCES wp_task_command(Id) ON DELETE Cascade;
";


        /// <summary>
        /// Creates a placeholder DeleteTasks that only selects 1 when none exists, so the ALTER
        /// PROCEDURE that follows always has a procedure to alter, on a first install as well as on
        /// later ones.
        /// </summary>
        public static string PurgeTaskSqlServerInit = 
        @"IF object_id('DeleteTasks') IS NULL  EXEC ('create procedure dbo.[DeleteTasks] as select 1')";


        public static string PurgeTaskSqlServer =
@"
ALTER Procedure [dbo].[DeleteTasks] (@Date DATE,@Hidden BIT,@Ack BIT,@Finished INT,@Unpersisted INT,@Failed INT,@PartialFailed INT,@Stopped INT,@Obsolete INT)
AS
BEGIN

 SET NOCOUNT ON;

  DECLARE @rows INT
  SET  @rows = 1;

 UPDATE dbo.wp_task_command set FileBasePoco_id = null where Task_Id in(select Id from wp_task
  WHERE DateScheduled < @Date
   AND(
    Hidden = @Hidden
 OR Acknowledgement =@Ack
 OR State =@Finished 
 OR State =@Unpersisted 
 OR State =@Failed 
 OR State =@PartialFailed 
 OR State =@Stopped 
 OR State =@Obsolete)
   )
   AND FileBasePoco_id != null;

 UPDATE dbo.[wp_task_config_recurrent] set Previous_Task_Id = null, Next_Task_Id = null
 Where (Active = 0 and DateStop < @Date);

 DELETE FROM dbo.[wp_task_recurrent] where Configuration_Id is null OR TaskPoco_id not in (SELECT Previous_Task_Id 
 from dbo.[wp_task_config_recurrent] where Previous_Task_Id is  not null
 union
 SELECT Next_Task_Id 
 from dbo.[wp_task_config_recurrent] where Next_Task_Id is  not null
 ); 

 DELETE FROM dbo.[wp_task_config_recurrent] 
 Where (Active = 0 and DateStop < @Date);

WHILE @rows > 0 
    BEGIN  

 DELETE TOP(10000) FROM dbo.wp_task_command
 Where Task_Id in ( SELECT Id FROM [dbo].[wp_task] WHERE DateScheduled < @Date	
    AND(
    Hidden = @Hidden
 OR Acknowledgement =@Ack
 OR State =@Finished 
 OR State =@Unpersisted 
 OR State =@Failed 
 OR State =@PartialFailed 
 OR State =@Stopped 
 OR State =@Obsolete)
 EXCEPT
  SELECT Previous_Task_Id FROM dbo.[wp_task_config_recurrent]
 EXCEPT
  SELECT Next_Task_Id FROM dbo.[wp_task_config_recurrent]
 EXCEPT 
  SELECT Task_Id FROM dbo.wp_task_command_response where Id in (Select Response_Id from wp_file_agent)
 EXCEPT 
  SELECT TaskPoco_Id FROM dbo.wp_task_template
  );

 SET @rows = @@ROWCOUNT;
    END

SET  @rows = 1;

  WHILE @rows > 0 
    BEGIN  

 DELETE TOP(10000) FROM dbo.wp_task
 Where Id in ( SELECT Id FROM [dbo].[wp_task] WHERE DateScheduled < @Date
    AND(
    Hidden = @Hidden
 OR Acknowledgement =@Ack
 OR State =@Finished 
 OR State =@Unpersisted 
 OR State =@Failed 
 OR State =@PartialFailed 
 OR State =@Stopped 
 OR State =@Obsolete)
 EXCEPT
  SELECT Previous_Task_Id FROM dbo.[wp_task_config_recurrent]
 EXCEPT
  SELECT Next_Task_Id FROM dbo.[wp_task_config_recurrent]
 EXCEPT 
  SELECT Task_Id FROM dbo.wp_task_command_response where Id in (Select Response_Id from wp_file_agent)
EXCEPT 
  SELECT TaskPoco_Id FROM dbo.wp_task_template
  );

 SET @rows = @@ROWCOUNT;
    END

END
";

        #endregion

        #region MySQL Script
        
        /// <summary>
        /// Same constraint rebuild as the SQL Server cascade script, written with MySQL's DROP
        /// FOREIGN KEY; for MySQL it runs after the old procedure is dropped and before the new one
        /// is created.
        /// </summary>
        public static string PurgeTaskMySqlInit =
@"

ALTER TABLE wp_task_assigned
DROP FOREIGN KEY FK4A8AADF96A9AFD68;


ALTER TABLE wp_task_command_response
DROP FOREIGN KEY FKC42532326AC1F677;


ALTER TABLE wp_task_command_response
DROP FOREIGN KEY FKC425323265BC7653;


ALTER TABLE wp_task_command_response
ADD Constraint FKC425323265BC7653
FOREIGN KEY (Agent_Id,Task_Id) REFERENCES wp_task_assigned(Agent_Id,Task_Id) ON DELETE Cascade;


ALTER TABLE wp_task_assigned
ADD Constraint FK4A8AADF96A9AFD68
FOREIGN KEY (Task_Id)REFERENCES wp_task(Id) ON DELETE Cascade;


ALTER TABLE wp_task_command_response
ADD Constraint FKC42532326AC1F677
FOREIGN KEY (task_command_Id)REFERENCES wp_task_command(Id) ON DELETE Cascade;

";

        /// <summary>
        /// IF EXISTS lets the following CREATE PROCEDURE succeed whether or not an earlier install
        /// left a DeleteTasks behind.
        /// </summary>
        public static string PurgeTaskMySqlDropProcedure =
@"DROP PROCEDURE IF EXISTS DeleteTasks;";

        /// <summary>
        /// Follows the SQL Server body in MySQL syntax. Recurrent rows are deleted when they have
        /// no configuration or belong to an inactive config past its DateStop. Each delete pass
        /// takes at most 1000 rows ordered by key and repeats while ROW_COUNT() reports deleted
        /// rows. The NOT IN subqueries filter out null Previous_Task_Id and Next_Task_Id values,
        /// since a single null in a NOT IN list would make the test match no row.
        /// </summary>
        public static string PurgeTaskMySql =
@"

CREATE Procedure DeleteTasks (Date DATE,Hidden int,Ack int,Finished INT,Unpersisted INT,Failed INT,PartialFailed INT,Stopped INT,Obsolete INT)
BEGIN

 DECLARE deleteLoop INT DEFAULT 1;

  
 UPDATE wp_task_command set FileBasePoco_id = null where Task_Id in(select Id from wp_task
  WHERE DateScheduled < Date
   AND(
    wp_task.Hidden = Hidden
 OR Acknowledgement =Ack
 OR State =Finished 
 OR State =Unpersisted 
 OR State =Failed 
 OR State =PartialFailed 
 OR State =Stopped 
 OR State =Obsolete)
   )
   AND FileBasePoco_id != null;


 UPDATE wp_task_config_recurrent set Previous_Task_Id = null, Next_Task_Id = null
 Where (Active = 0) AND DateStop < Date;

   
 DELETE FROM wp_task_recurrent where Configuration_Id is null OR  Configuration_Id in  (
 (SELECT Id
 from wp_task_config_recurrent where Active = 0 AND DateStop < Date)) ;

 DELETE FROM wp_task_config_recurrent
 Where (Active = 0 AND DateStop < Date);


 WHILE deleteLoop > 0 DO
 DELETE FROM wp_task_command
 Where Task_Id in ( SELECT Id FROM wp_task WHERE DateScheduled < Date	
    AND(
    wp_task.Hidden = Hidden
 OR Acknowledgement =Ack
 OR State =Finished 
 OR State =Unpersisted 
 OR State =Failed 
 OR State =PartialFailed 
 OR State =Stopped 
 OR State =Obsolete) AND Task_Id not in (SELECT TaskPoco_id FROM wp_task_template)
 AND Task_Id not in (Select Task_Id FROM wp_task_command_response where Id in (Select Response_Id from wp_file_agent))
 AND Id not in (SELECT Previous_Task_Id FROM wp_task_config_recurrent WHERE Previous_Task_Id is not null)
 AND Id not in (SELECT Next_Task_Id FROM wp_task_config_recurrent WHERE Next_Task_Id is not null)
 )
 
 
 ORDER BY `Task_Id`
 LIMIT 1000;
 
 set deleteLoop = (SELECT ROW_COUNT());
 
 END WHILE;

set deleteLoop = 1;

 WHILE deleteLoop > 0 DO
 DELETE FROM wp_task
WHERE DateScheduled < Date
    AND(
    wp_task.Hidden = Hidden
 OR Acknowledgement =Ack
 OR State =Finished 
 OR State =Unpersisted 
 OR State =Failed 
 OR State =PartialFailed 
 OR State =Stopped 
 OR State =Obsolete)
 AND Id not in (SELECT TaskPoco_id FROM wp_task_template) 
 AND Id not in (Select Task_Id FROM wp_task_command_response where Id in (Select Response_Id from wp_file_agent))
 AND Id not in (SELECT Previous_Task_Id FROM wp_task_config_recurrent WHERE Previous_Task_Id is not null)
 AND Id not in (SELECT Next_Task_Id FROM wp_task_config_recurrent WHERE Next_Task_Id is not null)
 ORDER BY `Id`
 LIMIT 1000;
 set deleteLoop = (SELECT ROW_COUNT());

 END WHILE;


END
";
        #endregion
    }

}
