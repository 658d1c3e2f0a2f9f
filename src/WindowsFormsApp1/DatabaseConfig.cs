/*
 * Holds the MySQL connection settings and the SQL text used against the single MACDB table. The
 * server host is read from the MACDB_SERVER environment variable when the class is first used,
 * with a fallback host, and every other setting is constant. GetMySQLConnectionString joins these
 * settings into a pooled connection string. The Get...SQL helpers build their statements from
 * TABLE_NAME and the column names in Fields, and callers must bind the named parameters those
 * statements contain.
 */
namespace WindowsFormsApp1
{
    public static class DatabaseConfig
    {
        // 服务器配置
        public static readonly string SERVER = System.Environment.GetEnvironmentVariable("MACDB_SERVER") ?? "server.example";
        public const string DATABASE_NAME = "selvorio2025";
        public const string USERNAME = "YOUR_DB_USER";
        public const string PASSWORD = "YOUR_DB_PASSWORD";
        
        // 表名
        public const string TABLE_NAME = "MACDB";

        // 连接超时设置（秒）
        public const int CONNECTION_TIMEOUT = 15;
        /// <summary>
        /// This single value fills both the Command Timeout and the Default Command Timeout keys of
        /// the connection string.
        /// </summary>
        public const int COMMAND_TIMEOUT = 30;
        
        // 连接池设置
        public const int MIN_POOL_SIZE = 3;
        public const int MAX_POOL_SIZE = 20;

        // 构建 MySQL 连接字符串
        public static string GetMySQLConnectionString()
        {
            // With pooling on, the open-and-dispose of a connection in each query returns the
            // connection to a pool bounded by MIN_POOL_SIZE and MAX_POOL_SIZE.
            return $"Server={SERVER};" +
                   $"Database={DATABASE_NAME};" +
                   $"Uid={USERNAME};" +
                   $"Pwd={PASSWORD};" +
                   $"Connection Timeout={CONNECTION_TIMEOUT};" +
                   $"Command Timeout={COMMAND_TIMEOUT};" +
                   $"Default Command Timeout={COMMAND_TIMEOUT};" +
                   $"Pooling=true;" +
                   $"Min Pool Size={MIN_POOL_SIZE};" +
                   $"Max Pool Size={MAX_POOL_SIZE};";
        }
        
        // MySQL 相关 SQL 语句
        public static string GetCheckColumnSQL() => @"SELECT COUNT(*) FROM information_schema.columns 
                 WHERE table_schema = 'selvorio2025' 
                 AND table_name = 'MACDB' 
                 AND column_name = @columnName";
                 
        public static string GetCheckTableSQL() => @"SELECT COUNT(*) FROM information_schema.tables 
                 WHERE table_schema = 'selvorio2025' 
                 AND table_name = 'MACDB'";
                 
        public static string GetCountSQL() => $"SELECT COUNT(*) FROM {TABLE_NAME}";
        
        public static string GetCheckDuplicateSQL() => $"SELECT COUNT(*) FROM {TABLE_NAME} WHERE {Fields.MAC} = @mac";
        
        public static string GetDeleteSQL() => $"DELETE FROM {TABLE_NAME} WHERE {Fields.MAC} = @mac";
        
        /// <summary>
        /// MAC is the primary key, so a second insert with the same MAC fails. Every other column
        /// is NOT NULL with a '' default, which is why readers filter on != ''. The record time is
        /// plain text, which is why queries parse it with STR_TO_DATE.
        /// </summary>
        public static string GetCreateTableSQL() => @"CREATE TABLE IF NOT EXISTS MACDB (
                MAC VARCHAR(50) PRIMARY KEY NOT NULL,
                记录时间 VARCHAR(20) NOT NULL DEFAULT '',
                原始日志 VARCHAR(1000) NOT NULL DEFAULT '',
                蓝牙名称 VARCHAR(100) NOT NULL DEFAULT '',
                程序名称 VARCHAR(100) NOT NULL DEFAULT '',
                版本号 VARCHAR(50) NOT NULL DEFAULT '',
                产品名称 VARCHAR(100) NOT NULL DEFAULT '',
                录入人员 VARCHAR(50) NOT NULL DEFAULT ''
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
        
        public static string GetInsertSQL() => $@"INSERT INTO {TABLE_NAME}(
                {Fields.MAC}, {Fields.RECORD_TIME}, {Fields.ORIGINAL_LOG}, 
                {Fields.BLUETOOTH_NAME}, {Fields.PROGRAM_NAME}, 
                {Fields.VERSION}, {Fields.PRODUCT_NAME}, {Fields.OPERATOR}) 
                VALUES(@mac, @time, @log, @bluetooth, @program, @version, @product, @operator)";
                        
        // 字段类型定义
        public static class FieldTypes
        {
            /// <summary>
            /// These lengths mirror the column definitions in GetCreateTableSQL and must change
            /// together with them.
            /// </summary>
            public const string MAC_TYPE = "VARCHAR(50)";
            public const string TIME_TYPE = "VARCHAR(20)";
            public const string LOG_TYPE = "VARCHAR(1000)";
            public const string NAME_TYPE = "VARCHAR(100)";
            public const string VERSION_TYPE = "VARCHAR(50)";
            public const string OPERATOR_TYPE = "VARCHAR(50)";
        }
        
        public static class Fields
        {
            /// <summary>
            /// These are the literal column names, and DataAnalysisForm uses the same Chinese
            /// strings directly for its tabs and queries.
            /// </summary>
            public const string MAC = "MAC";
            public const string RECORD_TIME = "记录时间";
            public const string ORIGINAL_LOG = "原始日志";
            public const string BLUETOOTH_NAME = "蓝牙名称";
            public const string PROGRAM_NAME = "程序名称";
            public const string VERSION = "版本号";
            public const string PRODUCT_NAME = "产品名称";
            public const string OPERATOR = "录入人员";
        }
    }
    
}
