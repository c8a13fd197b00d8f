-- Copies the user settings from database {0} into database {1}: the RegistryValue rows of every
-- RegistryKey both have (matched by name) replace the values {1} came with. One batch.
DELETE nv FROM [{1}].dbo.RegistryValue nv
	JOIN [{1}].dbo.RegistryKey nk ON nk.PTR = nv.KEY_PTR
	JOIN [{0}].dbo.RegistryKey ok ON ok.NAME = nk.NAME
	WHERE EXISTS (SELECT * FROM [{0}].dbo.RegistryValue ov WHERE ov.KEY_PTR = ok.PTR)
INSERT INTO [{1}].dbo.RegistryValue (KEY_PTR, EMPLOYEE_PTR, VALUE)
	SELECT nk.PTR, ov.EMPLOYEE_PTR, ov.VALUE
	FROM [{0}].dbo.RegistryValue ov
	JOIN [{0}].dbo.RegistryKey ok ON ok.PTR = ov.KEY_PTR
	JOIN [{1}].dbo.RegistryKey nk ON nk.NAME = ok.NAME
