-- Test data for PostgreSQL: two tables joined by a foreign key, one with a compound key, a view,
-- functions (returning a value, nothing, a table's rows or a table) and a procedure.
DROP SCHEMA IF EXISTS public CASCADE;
CREATE SCHEMA public;
CREATE TABLE customers (customer_id INT PRIMARY KEY, name VARCHAR(50) NOT NULL, city VARCHAR(50), created DATE);
CREATE TABLE orders (order_id INT PRIMARY KEY, customer_id INT NOT NULL REFERENCES customers (customer_id), order_date DATE, amount NUMERIC(10,2));
CREATE TABLE order_lines (order_id INT NOT NULL REFERENCES orders (order_id), line_no INT NOT NULL, product VARCHAR(50), quantity INT,
  PRIMARY KEY (order_id, line_no));
CREATE VIEW customer_totals AS SELECT c.customer_id, c.name, SUM(o.amount) AS total
  FROM customers c JOIN orders o ON o.customer_id = c.customer_id GROUP BY c.customer_id, c.name;
INSERT INTO customers VALUES (1, 'Alfred', 'Berlin', '2020-01-15'), (2, 'Bertha', 'Paris', '2021-06-01'), (3, 'Carlos', 'Madrid', '2022-03-20');
INSERT INTO orders VALUES (10, 1, '2023-01-05', 100.50), (11, 1, '2023-02-10', 20.00), (12, 2, '2023-03-15', 75.25);
INSERT INTO order_lines VALUES (10, 1, 'Tea', 2), (10, 2, 'Cake', 1), (12, 1, 'Coffee', 5);
CREATE FUNCTION order_count(customer INT) RETURNS INT LANGUAGE SQL AS 'SELECT COUNT(*)::INT FROM orders WHERE customer_id = customer';
CREATE PROCEDURE rename_customer(customer INT, new_name VARCHAR) LANGUAGE SQL AS 'UPDATE customers SET name = new_name WHERE customer_id = customer';
CREATE FUNCTION set_city(customer INT, new_city VARCHAR) RETURNS void LANGUAGE SQL AS 'UPDATE customers SET city = new_city WHERE customer_id = customer';
CREATE FUNCTION orders_of(customer INT) RETURNS SETOF orders LANGUAGE SQL AS 'SELECT * FROM orders WHERE customer_id = customer';
CREATE FUNCTION big_orders(minimum NUMERIC) RETURNS TABLE(order_id INT, amount NUMERIC) LANGUAGE SQL AS 'SELECT order_id, amount FROM orders WHERE amount >= minimum';
