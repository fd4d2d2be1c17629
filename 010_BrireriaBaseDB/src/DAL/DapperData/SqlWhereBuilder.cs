/*
 * Translates a predicate lambda over an entity into a SQL WHERE fragment plus Dapper parameters.
 * Build takes the lambda's single parameter as the row, then Condition recurses over the body.
 * AND, OR and NOT nest in parentheses, comparisons go to Comparison, Contains calls go to
 * Contains, and anything else is either a bare column tested against 1 or a value evaluated into a
 * parameter. TryColumn decides what counts as a column. AddParameter numbers every value p0, p1
 * and so on, on one builder instance that serves a single Build call.
 */
using System.Collections;
using System.Linq.Expressions;
using Dapper;

namespace Brireria.Base.DB.DAL.DapperData
{
	/// <summary>
	/// 把条件表达式翻译为 SQL WHERE 子句：实体属性为列，其余部分求值后作为参数。
	/// 支持 &amp;&amp; || ! == != &lt; &lt;= &gt; &gt;=、与 null 比较、集合.Contains(列)（IN）、bool 列本身。
	/// </summary>
	internal sealed class SqlWhereBuilder
	{
		/// <summary>
		/// Filled by AddParameter and handed back by Build; names come from _index.
		/// </summary>
		private readonly DynamicParameters _parameters = new();
		private readonly ParameterExpression _row;
		/// <summary>
		/// Next parameter number; it only grows, so names within one WHERE never collide.
		/// </summary>
		private int _index;

		private SqlWhereBuilder(ParameterExpression row)
		{
			_row = row;
		}

		public static (string Sql, DynamicParameters Parameters) Build<T>(Expression<Func<T, bool>> predicate)
		{
			// A fresh builder per call makes parameter numbering start at p0 for each predicate.
			var builder = new SqlWhereBuilder(predicate.Parameters[0]);
			var sql = builder.Condition(predicate.Body);
			return (sql, builder._parameters);
		}

		/// <summary>
		/// 枚举按其整数值存储
		/// </summary>
		public static object ToDbValue(object value)
		{
			// Example: an enum whose underlying type is int becomes that int; non-enum values,
			// including null, pass through unchanged.
			return value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value;
		}

		private string Condition(Expression node)
		{
			switch (node)
			{
				// AndAlso and OrElse are matched before the general BinaryExpression case, because
				// Comparison throws for any node type it does not map.
				case BinaryExpression b when b.NodeType == ExpressionType.AndAlso:
					return $"({Condition(b.Left)} AND {Condition(b.Right)})";
				case BinaryExpression b when b.NodeType == ExpressionType.OrElse:
					return $"({Condition(b.Left)} OR {Condition(b.Right)})";
				case UnaryExpression u when u.NodeType == ExpressionType.Not:
					return $"(NOT {Condition(u.Operand)})";
				case BinaryExpression b:
					return Comparison(b);
				// Matched by method name alone, so both instance and static Contains land here;
				// Contains then throws unless the item argument is a column.
				case MethodCallExpression m when m.Method.Name == nameof(Enumerable.Contains):
					return Contains(m);
				default:
					// A bare bool column, as in x => x.Enabled, becomes "Enabled" = 1; any other
					// expression is evaluated and emitted as a parameter on its own.
					if (TryColumn(node, out var column))
					{
						return $"{column} = 1";
					}
					return AddParameter(Evaluate(node));
			}
		}

		private string Comparison(BinaryExpression b)
		{
			var op = b.NodeType switch
			{
				ExpressionType.Equal => "=",
				ExpressionType.NotEqual => "<>",
				ExpressionType.LessThan => "<",
				ExpressionType.LessThanOrEqual => "<=",
				ExpressionType.GreaterThan => ">",
				ExpressionType.GreaterThanOrEqual => ">=",
				_ => throw new NotSupportedException($"不支持的条件运算 {b.NodeType}")
			};

			var left = b.Left;
			var right = b.Right;
			// Swaps only when the column is on the right and the left is not a column. Example: 5
			// < x.Age becomes "Age" > @p0, with 5 bound to p0.
			if (!TryColumn(left, out _) && TryColumn(right, out _))
			{
				// 列放左边，大小比较随之反向
				(left, right) = (right, left);
				op = op switch { "<" => ">", "<=" => ">=", ">" => "<", ">=" => "<=", _ => op };
			}

			var leftSql = Operand(left);
			if (!TryColumn(right, out var rightColumn))
			{
				var value = Evaluate(right);
				// = NULL never matches in SQL, so equality against a null value becomes IS NULL or
				// IS NOT NULL; an ordering against null still gets a parameter.
				if (value == null && (op == "=" || op == "<>"))
				{
					return $"{leftSql} IS {(op == "=" ? "" : "NOT ")}NULL";
				}
				return $"{leftSql} {op} {AddParameter(value)}";
			}
			// Both sides are columns, so no parameter is added.
			return $"{leftSql} {op} {rightColumn}";
		}

		/// <summary>
		/// values.Contains(x.Col) → Col IN @p
		/// </summary>
		private string Contains(MethodCallExpression m)
		{
			// The instance form list.Contains(item) carries the collection as Object; the static
			// Enumerable.Contains(source, item) carries it as the first argument.
			var (collection, item) = m.Object != null ? (m.Object, m.Arguments[0]) : (m.Arguments[0], m.Arguments[1]);
			if (!TryColumn(item, out var column))
			{
				throw new NotSupportedException($"不支持的 Contains 用法 {m}");
			}
			// Each element goes through ToDbValue so enums in the list match stored integers;
			// Dapper expands the list parameter into an IN list.
			var values = ((IEnumerable)Evaluate(collection)).Cast<object>().Select(ToDbValue).ToList();
			return $"{column} IN {AddParameter(values)}";
		}

		private string Operand(Expression node)
		{
			// Left operand after any swap: the quoted column, or the evaluated value as a
			// parameter.
			return TryColumn(node, out var column) ? column : AddParameter(Evaluate(node));
		}

		/// <summary>
		/// x.Prop（可带类型转换，如枚举比较时的 Convert）即为列
		/// </summary>
		private bool TryColumn(Expression node, out string column)
		{
			// Conversions are peeled off, so an enum comparison compiled as Convert(x.Kind) still
			// counts as the Kind column.
			while (node is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u)
			{
				node = u.Operand;
			}
			// Only a member read directly off the lambda parameter is a column; a member of a
			// captured object is not.
			column = node is MemberExpression member && member.Expression == _row
				? Quote(member.Member.Name)
				: null;
			return column != null;
		}

		/// <summary>
		/// 标识符加双引号（列名可能是 desc 等关键字）
		/// </summary>
		public static string Quote(string name) => "\"" + name + "\"";

		private string AddParameter(object value)
		{
			// Post-increment, so the first parameter is p0.
			var name = "p" + _index++;
			_parameters.Add(name, ToDbValue(value));
			return "@" + name;
		}

		private static object Evaluate(Expression node)
		{
			// Constants are read directly; anything else, such as a captured variable, is wrapped
			// in a parameterless lambda and run by the interpreter rather than compiled.
			return node is ConstantExpression constant
				? constant.Value
				: Expression.Lambda(node).Compile(preferInterpretation: true).DynamicInvoke();
		}
	}
}
