-- Stand-in for SQL Server's ISNULL on PostgreSQL, so that the given SQL runs as written.
CREATE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
