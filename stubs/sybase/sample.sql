-- Stand-in: um banco de exemplo de um servidor Sybase SQL Anywhere (objetos do usuário DBA).
-- Duas tabelas com a coluna cliente_id em comum (pedido tem FK para cliente), uma view,
-- uma procedure, uma função e um trigger.
DROP SCHEMA IF EXISTS dba CASCADE;
CREATE SCHEMA dba;

CREATE TABLE dba.cliente (
    cliente_id integer PRIMARY KEY,
    nome       varchar(60) NOT NULL,
    cidade     varchar(40),
    criado_em  date
);
CREATE INDEX ix_cliente_nome ON dba.cliente (nome);

CREATE TABLE dba.pedido (
    pedido_id   integer PRIMARY KEY,
    cliente_id  integer NOT NULL REFERENCES dba.cliente (cliente_id),
    valor       numeric(10,2),
    data_pedido date
);

INSERT INTO dba.cliente VALUES
    (1, 'Ana Souza', 'Recife', '2024-01-10'),
    (2, 'Bruno Lima', 'Natal', '2024-02-05'),
    (3, 'Carla Dias', NULL, '2024-03-20');
INSERT INTO dba.pedido VALUES
    (10, 1, 150.00, '2024-04-01'),
    (11, 1, 89.90, '2024-04-03'),
    (12, 2, 300.50, '2024-04-07'),
    (13, 3, 42.00, '2024-05-12'),
    (14, 2, 18.75, '2024-05-30');

CREATE VIEW dba.v_pedidos_cliente AS
SELECT c.cliente_id, c.nome, count(p.pedido_id) AS pedidos, coalesce(sum(p.valor), 0) AS total
FROM dba.cliente c LEFT JOIN dba.pedido p ON p.cliente_id = c.cliente_id
GROUP BY c.cliente_id, c.nome;

CREATE FUNCTION dba.fn_total_cliente(p_cliente integer) RETURNS numeric
LANGUAGE sql AS $$ SELECT coalesce(sum(valor), 0) FROM dba.pedido WHERE cliente_id = p_cliente $$;

CREATE PROCEDURE dba.sp_reajusta_pedidos(p_cliente integer, p_percentual numeric)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE dba.pedido SET valor = valor * (1 + p_percentual / 100) WHERE cliente_id = p_cliente;
END $$;

CREATE FUNCTION dba.tr_pedido_valor_fn() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    IF NEW.valor < 0 THEN
        RAISE EXCEPTION 'Valor do pedido não pode ser negativo';
    END IF;
    RETURN NEW;
END $$;

CREATE TRIGGER tr_pedido_valor BEFORE INSERT OR UPDATE ON dba.pedido
FOR EACH ROW EXECUTE FUNCTION dba.tr_pedido_valor_fn();
