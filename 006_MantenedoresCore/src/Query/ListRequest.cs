namespace Mantenedores.Core.Query;
