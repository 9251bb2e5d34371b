-- Profissional: the vocational part.
create table M_Turma (PK_Turma int, Designacao varchar(50), FK_Ano int, AnoLectivo int);
create table M_OfertaCurricular (PK_OfertaCurricular int, FK_Turma int, FK_DistribuicaoCurricular int);
create table C_DistribuicaoCurricular (PK_DistribuicaoCurricular int, FK_MatrizCurricular int);
create table C_MatrizCurricular (PK_MatrizCurricular int, FK_Disciplina int);
create table C_Disciplina (PK_Disciplina int, NomeExtenso varchar(200));
create table M_OfertaTurno (PK_OfertaTurno int, FK_OfertaCurricular int);
create table M_LinhaMatricula (PK_LinhaMatricula int, FK_OfertaTurno int, FK_Matricula int);
create table M_Matricula (PK_Matricula int, FK_Aluno int);
create table M_LinhaMatriculaFalta (PK_LinhaMatriculaFalta int, FK_LinhaMatricula int, DataFalta datetime);
create table M_TempoTipoFalta (FK_LinhaMatriculaFalta int, FK_TipoFalta int, HoraInicio varchar(5), HoraTermo varchar(5), FK_ProfessorSumario int);
create table P_ProfessorSumario (PK_ProfessorSumario int, FK_Professor int, FK_DistribuicaoModulo int);
create table M_DistribuicaoModulo (PK_DistribuicaoModulo int, FK_ModuloCurricular int);
create table C_ModuloCurricular (PK_ModuloCurricular int, Codigo varchar(20), Designacao varchar(200));
create table M_ProfessorTurno (FK_OfertaTurno int, FK_Professor int);
create table M_EstatutoAlunoSumarioRecupera (FK_LinhaMatriculaFalta int, FK_MedidaRecuperacao int, FK_MediaCorretiva int);
create table M_EstatutoAlunoProvasRecuperacao (PK_EstatutoAlunoProvasRecuperacao int, FaltasJustificadasRecupera int, FaltasInjustificadasRecupera int);
create table M_EstatutoAlunoMedidasCorrectivas (PK_EstatutoAlunoMedidasCorrectivas int, FaltasJustificadasRecupera int, FaltasInjustificadasRecupera int);
