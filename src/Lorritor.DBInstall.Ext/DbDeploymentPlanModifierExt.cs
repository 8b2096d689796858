/*
 * A DacFx deployment plan modifier that reads the target version from the contributor arguments
 * and then edits the plan in two passes. The first pass runs only when the version reaches the
 * threshold. It strips constraint and index drops out of ALTER TABLE DROP statements inside alter
 * steps, then prunes emptied statements, batches and whole steps. The second pass drops create
 * steps for procedures whose name parts contain a listed name. Both passes collect matching steps
 * while walking the plan and hand them to the base Remove afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.SqlServer.Dac.Deployment;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Lorritor.DBInstall.Ext
{
    /// <summary>Modifies a deployment plan prior to deploying to a database.</summary>
    [ExportDeploymentPlanModifier(ContributorId, "1.0.0.0")]
    public class DbDeploymentPlanModifierExt : DeploymentPlanModifier
    {
        /// <summary>
        /// The export attribute above registers the contributor under this id, together with the
        /// version string.
        /// </summary>
        public const string ContributorId = "DBInstall.Ext.DbDeploymentPlanModifierExt";
        /// <summary>
        /// The version is parsed before either pass runs. So a missing or malformed TargetVersion
        /// argument throws before the plan is touched.
        /// </summary>
        protected override void OnExecute(DeploymentPlanContributorContext context)
        {
            Version currentTargetVersion = GetCurrentTargetVersion(context.Arguments);
            HandleDropItemsDeploymentPlanModifier(context, currentTargetVersion);
            HandleIgnoreCreateItemsDeploymentPlanModifier(context, currentTargetVersion);
        }

        private void HandleIgnoreCreateItemsDeploymentPlanModifier(DeploymentPlanContributorContext context,
            Version currentTargetVersion)
        {
            // Steps form a linked list that is walked from Head through Next until it reaches
            // null.
            DeploymentStep step = context.PlanHandle.Head;

            var stepsToRemove = new List<CreateElementStep>();
            while (step != null)
            {
                CreateElementStep createElementStep = step as CreateElementStep;
                // Only procedure creates with a name are tested. The name parts are passed as
                // separate strings, such as schema and procedure name.
                if (createElementStep != null
                    && createElementStep.SourceElement.ObjectType.Name.Equals(
                        "Procedure",
                        StringComparison.InvariantCultureIgnoreCase)
                    && createElementStep.SourceElement.Name.HasName
                    && IsNeedToRemoveByStoredName(createElementStep.SourceElement.Name.Parts.ToList())
                ) // now need to check the name
                {
                    // Removal waits until the walk ends, so the list is not changed while Next is
                    // still being followed.
                    stepsToRemove.Add(createElementStep);
                }
                step = step.Next;
            }
            RemoveExecutionSteps(context, stepsToRemove);
        }

        /// <summary>
        /// Drops of these element types are taken out of the script. Column drops are not listed,
        /// so they remain.
        /// </summary>
        private static readonly List<TableElementType> TableElementsNotDropped =
            new List<TableElementType>
            {
                TableElementType.Constraint,
                TableElementType.Index
            };

        /// <summary>
        /// Each entry is matched as a case-insensitive substring of a name part, not as an exact
        /// name.
        /// </summary>
        private static readonly List<string> StoredProcedureNames =
            new List<string>
            {
                "SqlQueryNotificationStoredProcedure",
                "Report_ActivityIndexData"
            };

        /// <summary>
        /// Returns a value indicating whether the create step should be ignored, based on 
        /// the stored procedure name list that we have.
        /// </summary>
        /// <param name="nameParts">The name parts of the procedure.</param>
        /// <returns>
        /// <c>true</c> if any name part contains one of the stored procedure names; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsNeedToRemoveByStoredName(List<string> nameParts)
        {
            // For example, parts ["dbo", "sqlquerynotificationstoredprocedure-1a"] match the first
            // entry, because IndexOf ignores case and accepts any position.
            return StoredProcedureNames.Any(storedName => nameParts.Any(
                o => o.IndexOf(storedName, StringComparison.InvariantCultureIgnoreCase) >= 0));
        }

        private void HandleDropItemsDeploymentPlanModifier(DeploymentPlanContributorContext context,
            Version currentTargetVersion)
        {
            if (!DeploymentContributorHelperExt.IsIgnoreTableItemsDrop(currentTargetVersion))
            {
                return;
            }

            DeploymentStep step = context.PlanHandle.Head;

            var stepsToRemove = new List<AlterElementStep>();
            while (step != null)
            {
                AlterElementStep alterElementStep = step as AlterElementStep;
                if (alterElementStep != null)
                {
                    // Alter steps whose script is not a parsed TSqlScript are left as they are.
                    TSqlScript tSqlScript = alterElementStep.Script as TSqlScript;
                    if (tSqlScript != null)
                    {
                        var batchesToRemove = new List<TSqlBatch>();

                        foreach (var curBatch in tSqlScript.Batches)
                        {
                            var stmtsToRemove = new List<AlterTableDropTableElementStatement>();

                            foreach (var dropTableStmt in curBatch.Statements.OfType<AlterTableDropTableElementStatement>())                               
                            {
                                var dropColumnElements = new List<AlterTableDropTableElement>();
                                // The matches are copied into a separate list first. Removing from
                                // AlterTableDropTableElements while enumerating it would throw.
                                dropColumnElements.AddRange(
                                   dropTableStmt.AlterTableDropTableElements.Where(
                                   o => TableElementsNotDropped.Contains(o.TableElementType)));

                                // remove drop table elements that don't involve table columns.
                                foreach (AlterTableDropTableElement toRemove in dropColumnElements)
                                {
                                    dropTableStmt.AlterTableDropTableElements.Remove(toRemove);
                                }
                                // For example, DROP CONSTRAINT c, COLUMN x keeps COLUMN x. DROP
                                // CONSTRAINT c alone becomes empty, and its statement is queued
                                // for removal.
                                if (!dropTableStmt.AlterTableDropTableElements.Any())
                                {
                                    stmtsToRemove.Add(dropTableStmt);
                                }
                            }
                            foreach (var toRemove in stmtsToRemove)
                            {
                                curBatch.Statements.Remove(toRemove);
                            }
                            // Any statement of another type keeps its batch alive.
                            if (!curBatch.Statements.Any())
                            {
                                batchesToRemove.Add(curBatch);
                            }
                        }
                        foreach (var toRemove in batchesToRemove)
                        {
                            tSqlScript.Batches.Remove(toRemove);
                        }
                        // A step is removed only when every batch has been emptied. Steps that
                        // were only partly edited stay in the plan with their trimmed script.
                        if (!tSqlScript.Batches.Any())
                        {
                            stepsToRemove.Add(alterElementStep);
                        }
                    }
                }
                step = step.Next;
            }
            RemoveExecutionSteps(context, stepsToRemove);
        }

        private void RemoveExecutionSteps(DeploymentPlanContributorContext context, IEnumerable<DeploymentStep> stepsToRemove)
        {
            foreach (DeploymentStep toRemove in stepsToRemove)
            {
                base.Remove(context.PlanHandle, toRemove);
            }
        }
        [Conditional("DEBUG")]
        private static void WriteExecutionStepsToLog(DeploymentStep createElementStep)
        {
            var stepSqlLines = createElementStep.GenerateTSQL().ToList();

            foreach (var sqlLine in stepSqlLines)
            {
            }
        }

        private static Version GetCurrentTargetVersion(Dictionary<string, string> contextArguments)
        {
            return Version.Parse(contextArguments[DeploymentContributorArgumentParameterTypes.TargetVersion]);
        }

        [Conditional("DEBUG")]
        private static void WriteAllChanges(AlterElementStep currentStep,
            List<AlterTableDropTableElement> dropColumnElements)
        {
        }

        [Conditional("DEBUG")]
        private static void WriteToFile(string message)
        {
        }

    }
}
