-- DataEnsino: the names of students, teachers and school years.
create table I_IdentAluno (PK_IdentAluno int, NumeroProcesso int, Nome varchar(200));
create table D_Professor (PK_Professor int, Nome varchar(200));
create table D_NomeAnoEscolar (PK_NomeAnoEscolar int, NomeAbreviadoParaTurma varchar(50));
