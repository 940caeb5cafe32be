-- Gives the Azure DevOps pipeline of {{ProjectName}} the database permissions that a SqlPackage
-- deployment needs. Run it once in each target database. Guide: {{DocsUrl}}
{{ConnectAs}}

{{CreateUser}}

-- Read the current schema, compare it and change it
ALTER ROLE [db_ddladmin] ADD MEMBER [{{UserName}}];
GRANT VIEW DEFINITION TO [{{UserName}}];
GRANT VIEW DATABASE STATE TO [{{UserName}}];
GO

-- Keep the data of a table that a deployment rebuilds, and run post-deployment scripts
ALTER ROLE [db_datareader] ADD MEMBER [{{UserName}}];
ALTER ROLE [db_datawriter] ADD MEMBER [{{UserName}}];
GRANT EXECUTE TO [{{UserName}}];
GO

-- When the project itself deploys users, roles or permissions, add:
-- ALTER ROLE [db_securityadmin] ADD MEMBER [{{UserName}}];
-- ALTER ROLE [db_accessadmin] ADD MEMBER [{{UserName}}];
