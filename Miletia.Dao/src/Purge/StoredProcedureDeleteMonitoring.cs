/*
 * Stores the SQL text that installs a DeleteMonitoring stored procedure, with one set of scripts
 * for SQL Server and one for MySQL. The procedure purges monitoring data older than a given date.
 * First, if Ack is 1, it can remove acknowledged alerts and incidents. It then walks four cursors
 * over rule ids: alert-level rules, live-data rules, performance rules, and rules matched on the
 * Removed flag. For each id it deletes old alerts and incidents, and then the rule row with its
 * triggers, assignments and group grants. On SQL Server the placeholder script has to run before
 * the ALTER script. On MySQL the drop and foreign-key scripts come before the CREATE.
 */
using System.Linq;

namespace Miletia.Dao.Purge
{
    /// <summary>
    /// Holds the scripts that install the DeleteMonitoring purge procedure, one set for SQL Server
    /// and one for MySQL. StoredProcedureManager runs them in a fixed order.
    /// </summary>
    internal static class StoredProcedureDeleteMonitoring
    {
        #region Purge Monitoring Sql Server Script

        public static string PurgeMonitoringSqlServerGetVersion = @"";

        /// <summary>
        /// Creates a one-line placeholder procedure only when none exists. This lets the ALTER
        /// script below run on both a fresh and an existing database.
        /// </summary>
        public static string PurgeMonitoringSqlServerInit =
@"IF object_id('DeleteMonitoring ') IS NULL EXEC ('create procedure dbo.DeleteMonitoring as select 1')";

        public static string PurgeMonitoringSqlServer =
@"

ALTER Procedure [dbo].[DeleteMonitoring] (@date DATE,@Perf INT,@Ack BIT,@Low INT,@Medium INT,@High INT,@Deleted BIT,@LiveData INT,@Rule INT)
AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @ruleId INT
 DECLARE @alertRuleId INT
 DECLARE @health INT = -1
 DECLARE @security INT = -1
 
 if(@Rule = 0)
 BEGIN
 SET @health = 3;
 SET @security = 4;
 END
 
 
 DECLARE curseur_rules CURSOR FOR
    SELECT  Id FROM [dbo].[wp_monitoring_rule] WHERE (TypeAlert = @Rule OR TypeAlert = @health OR TypeAlert = @security )
   AND 
    ( AlertLevel = @Low
    OR AlertLevel = @Medium
    OR AlertLevel = @High);

 DECLARE curseur_liveDatas CURSOR FOR
    SELECT  Id FROM [dbo].[wp_monitoring_rule] WHERE TypeAlert = @LiveData;

 DECLARE curseur_perfs CURSOR FOR
    SELECT  Id FROM [dbo].[wp_monitoring_rule] WHERE TypeAlert = @Perf;

 DECLARE curseur_deleted CURSOR FOR
    SELECT  Id FROM [dbo].[wp_monitoring_rule] WHERE Removed = @Deleted AND TypeAlert = @Rule;

 if(@Ack = 1)
 BEGIN
  DELETE FROM wp_monitoring_rule_alert_result where monitoring_rule_alert_Id in (SELECT Id 
  from wp_monitoring_rule_alert 
  Where Ack = 1 AND DateAlert < @date);

  DELETE FROM [dbo].[wp_monitoring_rule_alert] where Ack = 1 and DateAlert < @date;
  DELETE FROM [dbo].wp_incident_management where Ack = 1 and EndDate < @date;
 END

OPEN curseur_rules;
FETCH curseur_rules INTO @ruleId;

WHILE @@FETCH_STATUS = 0
    BEGIN     

      DELETE FROM wp_monitoring_rule_alert_result where monitoring_rule_alert_Id in (SELECT Id 
      from wp_monitoring_rule_alert
      Where MonitoringRule_Id = @ruleId AND DateAlert < @date);

        Delete from [dbo].[wp_monitoring_rule_alert] where MonitoringRule_Id = @ruleId and DateAlert < @date;
        Delete from [dbo].[wp_incident_management] where MonitoringRule_Id = @ruleId and Status = 1 and EndDate < @date;

        DELETE FROM wp_monitoring_condition_trigger where monitoring_rule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);    
		Delete from [dbo].[wp_monitoring_rule_assigned] where MonitoringRule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);    
        Delete from [dbo].[wp_rules_groups_granted] where monitoring_rule_id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);    
        Delete from [dbo].[wp_monitoring_rule] where Id = @ruleId and Removed = 1 AND DateStart < @date;

        FETCH curseur_rules INTO @ruleId;
    END
CLOSE curseur_rules
DEALLOCATE curseur_rules

OPEN curseur_liveDatas;
FETCH curseur_liveDatas INTO @ruleId;

WHILE @@FETCH_STATUS = 0
    BEGIN     
      DELETE FROM wp_monitoring_rule_livedata_alert_result where monitoring_rule_livedata_alert_Id in (SELECT Id 
      from wp_monitoring_rule_livedata_alert
      WHERE MonitoringRule_Id = @ruleId AND DateAlert < @date);

        Delete from [dbo].wp_monitoring_rule_livedata_alert where MonitoringRule_Id = @ruleId and DateAlert < @date;
        Delete from [dbo].[wp_incident_management] where MonitoringRule_Id = @ruleId and Status = 1 and EndDate < @date;

        DELETE FROM wp_monitoring_condition_trigger where monitoring_rule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);
        Delete from [dbo].[wp_monitoring_rule_assigned] where MonitoringRule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);
        Delete from [dbo].[wp_rules_groups_granted] where monitoring_rule_id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);  
        Delete from [dbo].[wp_monitoring_rule] where Id = @ruleId and Removed = 1 AND DateStart < @date;

        FETCH curseur_liveDatas INTO @ruleId;
    END
CLOSE curseur_liveDatas
DEALLOCATE curseur_liveDatas

OPEN curseur_perfs;
FETCH curseur_perfs INTO @ruleId;

WHILE @@FETCH_STATUS = 0
    BEGIN     
       DELETE FROM wp_monitoring_rule_perf_alert_result where monitoring_rule_perf_alert_Id in (SELECT Id 
       from wp_monitoring_rule_perf_alert 
       WHERE MonitoringRule_Id = @ruleId AND DateAlert < @date);

        Delete from [dbo].wp_monitoring_rule_perf_alert where MonitoringRule_Id = @ruleId and DateAlert < @date;
        Delete from [dbo].[wp_incident_management] where MonitoringRule_Id = @ruleId and Status = 1 and EndDate < @date;

        DELETE FROM wp_monitoring_condition_trigger where monitoring_rule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);  
        Delete from [dbo].[wp_monitoring_rule_assigned] where MonitoringRule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);
        Delete from [dbo].[wp_rules_groups_granted] where monitoring_rule_id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);  
        Delete from [dbo].[wp_monitoring_rule] where Id = @ruleId and Removed = 1 AND DateStart < @date;

        FETCH curseur_perfs INTO @ruleId;
    END
CLOSE curseur_perfs
DEALLOCATE curseur_perfs

OPEN curseur_deleted;
FETCH curseur_deleted INTO @ruleId;

WHILE @@FETCH_STATUS = 0
    BEGIN          
        Delete from [dbo].[wp_monitoring_rule_alert] where MonitoringRule_Id = @ruleId and DateAlert < @date;    
        Delete from [dbo].[wp_incident_management] where MonitoringRule_Id = @ruleId and EndDate < @date;
        DELETE FROM wp_monitoring_condition_trigger where monitoring_rule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);   
        Delete from [dbo].[wp_monitoring_rule_assigned] where MonitoringRule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);
        Delete from [dbo].[wp_rules_groups_granted] where monitoring_rule_id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = @ruleId AND DateStart < @date AND Removed = 1);  
        Delete from [dbo].[wp_monitoring_rule] where Id = @ruleId AND DateStart < @date;

        FETCH curseur_deleted INTO @ruleId;
    END
CLOSE curseur_deleted
DEALLOCATE curseur_deleted

END            ";





        #endregion

        #region Purge Monitoring MySQL Script

        /// <summary>
        /// MySQL offers no ALTER or CREATE OR REPLACE for procedure bodies, so the procedure is
        /// dropped before being created again.
        /// </summary>
        public static string PurgeMonitoringMySQLDropProcedure =
@"DROP PROCEDURE IF EXISTS DeleteMonitoring;";

        /// <summary>
        /// Recreates the three alert-result foreign keys with ON DELETE CASCADE. Deleting an alert
        /// then removes its result rows, which is why the MySQL procedure never deletes from the
        /// result tables itself. The DROP statements expect keys with exactly these names to exist,
        /// or the script fails. foreign_key_checks is off only while the keys are rebuilt.
        /// </summary>
        public static string PurgeMonitoringMySQLInit =
@"

SET foreign_key_checks = 0;

ALTER TABLE wp_monitoring_rule_perf_alert_result
DROP FOREIGN KEY FK1D4E1E13600B1881;


ALTER TABLE wp_monitoring_rule_livedata_alert_result
DROP FOREIGN KEY FK803BBA8B72C1A114;


ALTER TABLE wp_monitoring_rule_alert_result
DROP FOREIGN KEY FKAD8D2638F1DA0730;



ALTER TABLE wp_monitoring_rule_perf_alert_result
ADD Constraint FK1D4E1E13600B1881
FOREIGN KEY (monitoring_rule_perf_alert_Id) REFERENCES wp_monitoring_rule_perf_alert(Id) ON DELETE Cascade;


ALTER TABLE wp_monitoring_rule_livedata_alert_result
ADD Constraint FK803BBA8B72C1A114
FOREIGN KEY (monitoring_rule_livedata_alert_Id) REFERENCES wp_monitoring_rule_livedata_alert(Id) ON DELETE Cascade;


ALTER TABLE wp_monitoring_rule_alert_result
ADD Constraint FKAD8D2638F1DA0730
FOREIGN KEY (monitoring_rule_alert_Id) REFERENCES wp_monitoring_rule_alert(Id) ON DELETE Cascade;

SET foreign_key_checks = 1;
";

        /// <summary>
        /// A single NOT FOUND handler sets done for every cursor, so done must be reset to 0 before
        /// each new cursor is opened. Without the reset, the later loops would not run. As on SQL
        /// Server, the first cursor includes TypeAlert 3 and 4 only for Rule 0. Rule rows are
        /// removed only after their triggers, assignments and group grants.
        /// </summary>
        public static string PurgeMonitoringMySQL =
@"

CREATE PROCEDURE DeleteMonitoring(Date DATE,Perf INT,Ack INT,Low INT,Medium INT,High INT,Deleted INT,LiveData INT,Rule INT)
BEGIN

 DECLARE done INT DEFAULT 0;
 DECLARE ruleId INT;
 DECLARE alertRuleId INT;
 
 DECLARE health INT DEFAULT -1;
 DECLARE secu INT DEFAULT -1;

 DECLARE curseur_rules CURSOR FOR
    SELECT  Id FROM wp_monitoring_rule WHERE
    (TypeAlert = Rule 
    OR TypeAlert = health
    OR TypeAlert = secu)
    AND    
    ( AlertLevel = Low
    OR AlertLevel = Medium
    OR AlertLevel = High
    );

 DECLARE curseur_liveDatas CURSOR FOR
    SELECT  Id FROM wp_monitoring_rule WHERE TypeAlert = LiveData;

 DECLARE curseur_perfs CURSOR FOR
    SELECT  Id FROM wp_monitoring_rule WHERE TypeAlert = Perf;

 DECLARE curseur_deleted CURSOR FOR
    SELECT  Id FROM wp_monitoring_rule WHERE Removed = Deleted AND TypeAlert = Rule;

 DECLARE CONTINUE HANDLER FOR NOT FOUND SET done = 1;

 IF Rule = 0 THEN
  SET health = 3;
  SET secu = 4;
 END IF;

 IF Ack = 1 THEN
  DELETE FROM wp_monitoring_rule_alert WHERE wp_monitoring_rule_alert.Ack = 1 AND DateAlert < date;
  DELETE FROM wp_incident_management WHERE wp_incident_management.Ack = 1 AND EndDate < date;
 END IF;

 
OPEN curseur_rules;
FETCH curseur_rules INTO ruleId;

WHILE done = 0 DO

        Delete from wp_monitoring_rule_alert where MonitoringRule_Id = ruleId and DateAlert < date;
        Delete from wp_incident_management where MonitoringRule_Id = ruleId and Status = 1 and EndDate < date;

        DELETE FROM wp_monitoring_condition_trigger where monitoring_rule_Id in (SELECT Id 
        FROM wp_monitoring_rule        
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);    
        Delete from wp_monitoring_rule_assigned where MonitoringRule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);
        Delete from wp_rules_groups_granted where monitoring_rule_id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);   
        Delete from wp_monitoring_rule where Id = ruleId and Removed = 1 AND DateStart < date;

        FETCH curseur_rules INTO ruleId;

END WHILE;

CLOSE curseur_rules;

SET done = 0;    

OPEN curseur_liveDatas;
FETCH curseur_liveDatas INTO ruleId;

WHILE done = 0 DO

     Delete from wp_monitoring_rule_livedata_alert where MonitoringRule_Id = ruleId and DateAlert < date;
     
     Delete from wp_incident_management where MonitoringRule_Id = ruleId and Status = 1 and EndDate < date;
        DELETE FROM wp_monitoring_condition_trigger where monitoring_rule_Id in (SELECT Id 
        FROM wp_monitoring_rule    
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);
        Delete from wp_monitoring_rule_assigned where MonitoringRule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);
        Delete from wp_rules_groups_granted where monitoring_rule_id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);   
        Delete from wp_monitoring_rule where Id = ruleId and Removed = 1 AND DateStart < date;

        FETCH curseur_liveDatas INTO ruleId;

END WHILE;

CLOSE curseur_liveDatas;
SET done = 0;  

OPEN curseur_perfs;
FETCH curseur_perfs INTO ruleId;

WHILE done = 0 DO

	  Delete from wp_monitoring_rule_perf_alert where MonitoringRule_Id = ruleId and DateAlert < date;
      
      Delete from wp_incident_management where MonitoringRule_Id = ruleId and Status = 1 and EndDate < date;

        DELETE FROM wp_monitoring_condition_trigger where monitoring_rule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1); 
        Delete from wp_monitoring_rule_assigned where MonitoringRule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);
        Delete from wp_rules_groups_granted where monitoring_rule_id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);      
        Delete from wp_monitoring_rule where Id = ruleId and Removed = 1 AND DateStart < date;

        FETCH curseur_perfs INTO ruleId;

END WHILE;

CLOSE curseur_perfs;
SET done = 0;  

OPEN curseur_deleted;
FETCH curseur_deleted INTO ruleId;

WHILE done = 0 DO

 
       Delete from wp_monitoring_rule_alert where MonitoringRule_Id = ruleId and DateAlert < date; 
      
        Delete from wp_incident_management where MonitoringRule_Id = ruleId and EndDate < date;

        DELETE FROM wp_monitoring_condition_trigger where monitoring_rule_Id in (SELECT Id 
        FROM wp_monitoring_rule    
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);    
        Delete from wp_monitoring_rule_assigned where MonitoringRule_Id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);
        Delete from wp_rules_groups_granted where monitoring_rule_id in (SELECT Id 
        FROM wp_monitoring_rule         
        WHERE Id = ruleId AND DateStart < date AND Removed = 1);      
        Delete from wp_monitoring_rule where Id = ruleId AND DateStart < date;

        FETCH curseur_deleted INTO ruleId;

END WHILE;

CLOSE curseur_deleted;

END";

        #endregion
    }
}
