-- Sample database for the SQL Server stand-in; run as MariaDB's root: mariadb < sample.sql
CREATE DATABASE IF NOT EXISTS telviren;
CREATE USER IF NOT EXISTS 'telviren'@'127.0.0.1' IDENTIFIED BY 'telviren';
GRANT ALL ON telviren.* TO 'telviren'@'127.0.0.1';
USE telviren;
DELIMITER //
CREATE OR REPLACE PROCEDURE AddNumbers(IN a INT, IN b INT, OUT total INT)
BEGIN
    SET total = a + b;
    SELECT a, b, a + b AS total;
END//
CREATE OR REPLACE PROCEDURE PriceOrder(IN customer VARCHAR(50), IN price DECIMAL(10,2), IN quantity INT, IN ordered DATE, OUT amount DECIMAL(12,2))
BEGIN
    SET amount = price * quantity;
    SELECT customer, amount, ordered, DATE_ADD(ordered, INTERVAL 30 DAY) AS due;
END//
CREATE OR REPLACE PROCEDURE Greet(IN name VARCHAR(50), OUT greeting TEXT)
BEGIN
    SET greeting = CONCAT('Hello ', name);
END//
DELIMITER ;
