-- Ensino: regular teaching.
create table M_Turma (PK_Turma int, Designacao varchar(50), FK_Ano int, AnoLectivo int);
create table M_OfertaCurricular (PK_OfertaCurricular int, FK_Turma int, FK_MatrizCurricular int);
create table C_MatrizCurricular (PK_MatrizCurricular int, FK_Disciplina int);
create table C_Disciplina (PK_Disciplina int, NomeExtenso varchar(200));
create table M_OfertaTurno (PK_OfertaTurno int, FK_OfertaCurricular int);
create table M_LinhaMatricula (PK_LinhaMatricula int, FK_OfertaTurno int, FK_Matricula int);
create table M_Matricula (PK_Matricula int, FK_Aluno int);
create table M_MatriculaFalta (PK_MatriculaFalta int, FK_LinhaMatricula int, FK_TipoFalta int, DataFalta datetime, HoraInicio varchar(5), HoraTermo varchar(5));
create table P_ProfessorSumario (PK_ProfessorSumario int, FK_OfertaTurno int, DataSumario datetime, HoraInicio varchar(5));
create table P_ProfessorPresenteSumario (PK_ProfessorPresenteSumario int, FK_ProfessorSumario int, FK_Professor int);
create table M_OfertaProfessor (FK_OfertaTurno int, FK_Professor int);
