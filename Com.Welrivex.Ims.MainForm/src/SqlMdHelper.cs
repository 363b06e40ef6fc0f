using System.Collections.Generic;
using System.Configuration;
using Dapper;
using MySqlConnector;

namespace Com.Common
{
    /// <summary>
    /// MariaDB 数据访问：按 connectionStrings 中的连接名连接数据库，每次调用打开并关闭一个连接。
    /// </summary>
    public sealed class SqlMdHelper
    {
        private readonly string _connectionString;

        private SqlMdHelper(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// 按连接名（Dev 或 Prod）创建；配置文件中没有该连接时抛出异常。
        /// </summary>
        public static SqlMdHelper Create(string connectionName)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[connectionName];
            if (settings == null || string.IsNullOrWhiteSpace(settings.ConnectionString))
            {
                throw new ConfigurationErrorsException("缺少数据库连接配置：" + connectionName);
            }
            return new SqlMdHelper(settings.ConnectionString);
        }

        /// <summary>
        /// 执行查询，按列名把每行映射为 T。
        /// </summary>
        public IEnumerable<T> GetList<T>(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                return connection.Query<T>(sql);
            }
        }

        /// <summary>
        /// 执行非查询语句，返回受影响的行数。
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                return connection.Execute(sql);
            }
        }
    }
}
