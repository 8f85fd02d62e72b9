// Stand-in for nopCommerce's migrations (Nop.Data.Migrations, Nop.Data.Extensions): FluentMigrator's runner on SQLite.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>A migration whose version is its date.</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    /// <summary>Runs the migrations of an assembly up (install) or down (uninstall).</summary>
    public class MigrationManager
    {
        private readonly string _connectionString;

        public MigrationManager(string connectionString)
        {
            _connectionString = connectionString;
        }

        private void Run(Assembly assembly, bool up)
        {
            using var provider = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(_connectionString))
                .BuildServiceProvider(false);
            var runner = provider.GetRequiredService<IMigrationRunner>();

            // Every migration class with a migration attribute is taken here, whatever its
            // TargetMigrationProcess; nopCommerce filters by the process type and skips versions
            // already applied.
            var migrations = assembly.GetTypes()
                .Where(type => typeof(IMigration).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<MigrationAttribute>() != null)
                .OrderBy(type => type.GetCustomAttribute<MigrationAttribute>()!.Version)
                .Select(type => (IMigration)Activator.CreateInstance(type)!);

            foreach (var migration in up ? migrations : migrations.Reverse())
            {
                if (up)
                    runner.Up(migration);
                else
                    runner.Down(migration);
            }
        }

        public void ApplyUpMigrations(Assembly assembly) => Run(assembly, true);

        public void ApplyDownMigrations(Assembly assembly) => Run(assembly, false);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>Creates the entity's table: one column a mapped property, Id the identity key.</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
            => expressionRoot.TableFor(typeof(TEntity));

        public static void TableFor(this ICreateExpressionRoot expressionRoot, Type entityType)
        {
            // No entity builder runs here, so the table gets no foreign keys; nopCommerce lets the
            // entity's builder add them.
            var table = expressionRoot.Table(entityType.Name);
            foreach (var property in NopMapping.GetColumns(entityType))
            {
                if (property.Name == nameof(BaseEntity.Id))
                {
                    table.WithColumn(property.Name).AsInt32().PrimaryKey().Identity();
                    continue;
                }

                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = ColumnOfType(table.WithColumn(property.Name), type);
                if (type == typeof(string) || type == typeof(byte[]) || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    column.Nullable();
                else
                    column.NotNullable();
            }
        }

        private static ICreateTableColumnOptionOrWithColumnSyntax ColumnOfType(ICreateTableColumnAsTypeSyntax column, Type type)
        {
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte))
                return column.AsInt32();
            if (type == typeof(long))
                return column.AsInt64();
            if (type == typeof(bool))
                return column.AsBoolean();
            if (type == typeof(decimal))
                return column.AsDecimal(18, 4);
            if (type == typeof(double) || type == typeof(float))
                return column.AsDouble();
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
                return column.AsDateTime2();
            if (type == typeof(Guid))
                return column.AsGuid();
            if (type == typeof(byte[]))
                return column.AsBinary(int.MaxValue);
            return column.AsString(int.MaxValue);
        }
    }
}
